/*
 * Search criteria serialized as the JSON request body; every field is a string, including
 * AnmaAkimi, which is an int? in ElementJsonDatas.
 */
namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapDataManagerAPI
{
    public class ProductSearchRequest
    {
        public string ModulKodu { get; set; }
        public string AnaUrunGrubu { get; set; }
        public string IletkenCinsi { get; set; }
        public string AkimTanimi { get; set; }
        public string AnmaAkimi { get; set; }
        public string IletkenSayisi { get; set; }
    }
}
