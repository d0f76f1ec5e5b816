namespace FenleNo.Core
{
    /// <summary>
    /// Names of the extended properties a data tree code carries for quantity takeoff.
    /// </summary>
    public class QuantityTakeoff
    {
        public string TakeoffQuantity { get; set; }
        public double? UnitCost { get; set; }
        public string Comments { get; set; }
    }
}
