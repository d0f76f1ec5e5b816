namespace Assemble.Domain
{
    /// <summary>
    /// Names of the built-in columns of a model version and shared numeric constants.
    /// </summary>
    public static class Constants
    {
        public const string AssembleIdPropertyName = "AssembleId";
        public const string AssembleTypeIdPropertyName = "AssembleTypeId";
        public const string ElvirenTypeIdPropertyName = "ElvirenTypeId";
        public const string AssembleModelNameProperty = "AssembleModelName";
        public const string ElvirenModelNameProperty = "ElvirenModelName";
        public const string AssemblyCodeLevelPropertyNamePrefix = "AssemblyCodeLevel";
        public const string TotalCostPropertyName = "TotalCost";
        public const string NamePropertyName = "Name";
        public const string TypeIdPropertyName = "TypeId";
        public const string UniqueIdPropertyName = "UniqueId";
        public const string UniqueTypeIdPropertyName = "UniqueTypeId";
        public const string ColorOverridesPropertyName = "ColorOverrides";
        public const string TakeoffQuantity = "TakeoffQuantity";
        public const string EmptyColumnName = "";
        public const string ItemPaths = "ItemPaths";
        public const double Epsilon = 1e-10;

        public static class AppConstants
        {
            /// <summary>
            /// Numeric marker for "multiple values" that the aggregating SQL writes (int.MinValue).
            /// </summary>
            public const double NumericMutlipleValuesSignifierValueConst = int.MinValue;
        }
    }

    /// <summary>
    /// Markers used in aggregated takeoff SQL.
    /// </summary>
    public static class UnitDataConstants
    {
        public const string MultipleValues = "<MultipleValues>";
        public const string TypeScopedColumnIndicator = "_TypeScope";
        public const string AssemblyTypeStringIdentifier = "string";
        public const string AssemblyTypeNumericIdentifier = "numeric";
    }
}
