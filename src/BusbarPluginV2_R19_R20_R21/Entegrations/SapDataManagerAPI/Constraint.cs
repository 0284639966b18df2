/*
 * Constraint record whose MIN_D and MAX_D bounds are strings, so comparing them needs parsing
 * first.
 */
namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapDataManagerAPI
{
    public class Constraint
    {
        public int ConstraintID { get; set; }
        public int CharacteristicID { get; set; }
        public string KOL_SIRASI { get; set; }
        public string MIN_D { get; set; }
        public string MAX_D { get; set; }
    }
}
