/*
 * Plain holder of a property ID, an error code and a new item ID, with a text form of them.
 */
namespace Zaldalor.OPC.Data
{
    public class OPCPropertyItem
    {
        public int PropertyID;
        public int Error;
        public string newItemID;

        public override string ToString()
        {
            // A nonzero Error replaces newItemID in the text.
            if (this.Error == 0)
                return "ID:" + PropertyID + " newID:" + newItemID;
            else
                return "ID:" + PropertyID + " Error:" + Error.ToString();
        }
    }
}
