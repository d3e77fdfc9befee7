/*
 * Holds one cart property change as a field name and its new value, both strings.
 */
namespace DaldaVel.Medulla.Chassis
{
    public class CartPropertyChangeRequest
    {
        public string FieldName { get; set; }
    
        public string Value { get; set; }

        public CartPropertyChangeRequest(string fieldName, string value)
        {
            FieldName = fieldName;
            Value = value;
        }

    }


}
