/*
 * Describes one characteristic as string fields plus an integer ProductID and a collection of
 * constraints. The constructor starts Constraints as an empty list, so a new instance can be added
 * to without a null check. Values are kept as unparsed strings, even those that look numeric.
 */
using System.Collections.Generic;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapDataManagerAPI
{
    public class Characteristic
    {
        public int CharacteristicID { get; set; }
        public int ProductID { get; set; }
        public string ATNAM { get; set; }
        public string ATINN { get; set; }
        public string ATWRT { get; set; }
        public string ATWTB { get; set; }
        public string ATFLV { get; set; }
        public string ATFOR { get; set; }
        public string KISIT_VAR { get; set; }
        public string ZLOJ { get; set; }
        public string NO_INPUT { get; set; }
        public string KARAK_GRUP { get; set; }
        public ICollection<Constraint> Constraints { get; set; }

        public Characteristic()
        {
            Constraints = new List<Constraint>();
        }
    }
}
