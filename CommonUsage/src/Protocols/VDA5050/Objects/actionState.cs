/*
 * Reports the progress of one action. One constructor copies an action's identity and sets its
 * status; the parameterless one lets deserialization fill the properties.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class actionState
    {
        public actionState(action action, ActionStateEnum state)
        {
            // Only id, description and type are copied; resultDescription stays null.
            this.actionId = action.actionId;
            this.actionDescription = action.actionDescription;
            this.actionType = action.actionType;
            this.actionStatus = state;
        }
        public actionState() { }
        public string actionId { get; set; }
        public string actionType { get; set; }
        public string actionDescription { get; set; }
        /// <summary>
        /// The status is written as the enum name, e.g. RUNNING, not its number 2.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ActionStateEnum actionStatus { get; set; }
        public string resultDescription { get; set; }

        public enum ActionStateEnum
        {
            WAITING,
            INITIALIZING,
            RUNNING,
            PAUSED,
            FINISHED,
            FAILED
        }
    }
}
