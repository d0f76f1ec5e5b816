namespace Assemble.Domain.Entities
{
    /// <summary>
    /// A named value of a model object or takeoff row, with its source metadata.
    /// </summary>
    public class Property
    {
        public Property(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public dynamic Value { get; set; }
        public bool IsTypeProperty { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsAssemble { get; set; }
        public string SourceParameterType { get; set; }
        public string SourceParameterGroup { get; set; }
        public string SourceStorageType { get; set; }
        public string ReferencedCategory { get; set; }

        public override string ToString() => $"{Name}={(object)Value}";
    }
}
