/*
 * Link kinds: a web page, three catalogs, a guide and a video.
 */
namespace BusbarPluginV2_R19_R20_R21.Models.Enums
{
    public enum WebPageLinkType
    {
        WebPage,
        KX_Catalog,
        KXII_Catalog,
        KXIII_Catalog,
        Guide,
        Video
    }
}
