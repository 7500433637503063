/*
 * A DataObject whose name, type and initial value are fixed by its constructor.
 */
namespace CanOpenCSharp
{
    public class PDOSubElement : DataObject
    {
        public PDOSubElement(string name, DataType dataType, object defaultValue = null)
        {
            this.Name = name;
            this.DataType = dataType;
            this.Data = defaultValue;
        }
    }
}
