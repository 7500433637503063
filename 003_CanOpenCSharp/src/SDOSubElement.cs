/*
 * A DataObject that also records a category, access and PDO mapping. All are set once in the
 * constructor alongside the name, data type and initial value, and none can change afterwards.
 */
namespace CanOpenCSharp
{
    public class SDOSubElement : DataObject
    {
        public SDOSubElement(string name, Category category, DataType dataType, Access access, 
            PDOMapping pdoMapping, object defaultValue = null)
        {
            this.Name = name;
            this.DataType = dataType;
            this.Data = defaultValue;
            this.Category = category;
            this.Access = access;
            this.Mapping = pdoMapping;
        }

        public Category Category { get; private set; }
        public Access Access { get; private set; }
        public PDOMapping Mapping { get; private set; }
    }
}
