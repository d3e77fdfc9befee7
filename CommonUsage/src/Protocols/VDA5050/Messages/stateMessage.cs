/*
 * Vehicle state message covering order progress, position, velocity, loads, actions, errors,
 * information, battery and safety. Arrays and the errors list start empty, so a fresh state
 * serializes them as [] rather than null. agvPosition, velocity, batteryState and safetyState stay
 * null until they are assigned.
 */
using System;
using System.Collections.Generic;
using CommonUsage.Protocols.VDA5050.Objects;

namespace CommonUsage.Protocols.VDA5050.Messages
{
    public class stateMessage
    {
        public uint headerId;
        public string timestamp = "";
        public string version = "";
        public string manufacturer = "";
        public string serialNumber = "";
        /// <summary>
        /// This field and the orderUpdateId property are both public, so default serialization
        /// writes the same value under both keys.
        /// </summary>
        public uint orderUpdatedId;
        /// <summary>
        /// Carries orderUpdatedId under the orderUpdateId key used by the order message.
        /// </summary>
        public uint orderUpdateId { get => orderUpdatedId; set => orderUpdatedId = value; }
        public string orderId = "";
        public string lastNodeId;
        public uint lastNodeSequenceId;
        public nodeState[] nodeStates = Array.Empty<nodeState>();
        public edgeState[] edgeStates = Array.Empty<edgeState>();
        public agvPosition agvPosition;
        public velocity velocity;
        public load[] loads = Array.Empty<load>();
        public bool driving = false;

        public actionState[] actionStates = Array.Empty<actionState>();

        public string operatingMode = ""; // automatic manual semiautomatic service teachin
        public List<errorState> errors { get; set; } = new List<errorState>();

        public info[] information = Array.Empty<info>();
        public bool paused = false;
        public bool newBaseRequest = false;
        public double distanceSinceLastNode;
        public batteryState batteryState;
        public safetyState safetyState;
    }
}
