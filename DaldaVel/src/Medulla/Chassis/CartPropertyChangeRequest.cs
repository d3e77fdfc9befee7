/*
 * Holds a field name and its new value as text; both are set by the constructor.
 */
namespace DaldaVel.Medulla.Chassis
{
    public class CartPropertyChangeRequest
    {
        public string FieldName { get; set; }
        public string Value { get; set; }
        public CartPropertyChangeRequest(string fieldName,string value)
        {
            FieldName = fieldName;
            Value = value;
        }
    }
}
