/*
 * Data classes for a hanger JSON document: coordinates grouped into left, right and horizontal
 * lists, plus a profile and a tmp entry that each name a family. JsonProperty fixes the JSON
 * names, including the uppercase X and Y among lowercase keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BusbarPluginV2_R19_R20_R21.Hanger
{
    /// <summary>
    /// One positioned item; position and size are whole numbers, and Family and Direction are free
    /// strings that are not checked here.
    /// </summary>
    public class CoordDto
    {
        [JsonProperty("id")]        public int Id { get; set; }
        [JsonProperty("X")]         public int X { get; set; }
        [JsonProperty("Y")]         public int Y { get; set; }
        [JsonProperty("name")]      public string Name { get; set; }
        [JsonProperty("family")]    public string Family { get; set; }
        [JsonProperty("width")]     public int Width { get; set; }
        [JsonProperty("height")]    public int Height { get; set; }
        [JsonProperty("direction")] public string Direction { get; set; }
    }
    /// <summary>
    /// The lists start out empty, so they are non-null when the JSON leaves out a key; an explicit
    /// null in the JSON still sets the property to null.
    /// </summary>
    public class PositionsDto
    {
        [JsonProperty("left")]
        public List<CoordDto> Left { get; set; } = new List<CoordDto>();
        [JsonProperty("right")]
        public List<CoordDto> Right { get; set; } = new List<CoordDto>();
        [JsonProperty("horizontal")]
        public List<CoordDto> Horizontal { get; set; } = new List<CoordDto>();
    }
    public class ProfileDto
    {
        [JsonProperty("name")]   public string Name { get; set; }
        [JsonProperty("family")] public string Family { get; set; }
        [JsonProperty("height")] public int Height { get; set; }
        [JsonProperty("width")]  public int Width { get; set; }
    }
    public class TmpDto
    {
        [JsonProperty("name")]   public string Name { get; set; }
        [JsonProperty("family")] public string Family { get; set; }
    }
    /// <summary>
    /// Root object; unlike the lists inside PositionsDto, Positions, Profile and Tmp stay null when
    /// the JSON leaves them out.
    /// </summary>
    public class HangerRevitDto
    {
        [JsonProperty("positions")] public PositionsDto Positions { get; set; }
        [JsonProperty("profile")]   public ProfileDto Profile { get; set; }
        [JsonProperty("tmp")]       public TmpDto Tmp { get; set; }
    }
}
