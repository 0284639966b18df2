namespace BusbarPluginV2_R27.Entegrations.SapExport
{
    /// <summary>
    /// Window parametresi isimlerini merkezi olarak yönetir.
    /// Tüm window parametreleri aslında count (adet) bilgisini tutar.
    /// </summary>
    public class WindowParameterNames
    {
        /// <summary>
        /// Numara_Of_Window parametresi - window önü pencere sayısı.
        /// </summary>
        public string NumberOfWindowParameter { get; set; }
        
        /// <summary>
        /// Numara_Of_Window_Back parametresi - window arkası pencere sayısı.
        /// </summary>
        public string NumberOfWindowBackParameter { get; set; }
    }
    
    /// <summary>
    /// Parametre varlık kontrolü ve değer bilgisi.
    /// </summary>
    public class WindowParameterInfo
    {
        /// <summary>
        /// Window parametreleri var mı?
        /// </summary>
        public bool HasWindowParameters { get; set; }
        
        /// <summary>
        /// Window arkası parametresi var mı?
        /// </summary>
        public bool HasBackWindowParameter { get; set; }
        
        /// <summary>
        /// Window sayısı.
        /// Numara_Of_Window parametresinde kaç window olduğunu gösterir.
        /// </summary>
        public int WindowCount { get; set; }
        
        /// <summary>
        /// Window arkası sayısı.
        /// Numara_Of_Window_Back parametresinde kaç window arkası olduğunu gösterir.
        /// </summary>
        public int? WindowBackCount { get; set; }
    }
}
