/*
 * Pairs an item ID string with an untyped value in two public fields.
 */
using Tellano.PmacOPC;


namespace QuaveTo
{
    public class ItemDef
    {
        public string ID;
        public object Value;

        public ItemDef(string id, object val)
        {
            ID = id;
            Value = val;
        }
    }
} // QuaveTo
