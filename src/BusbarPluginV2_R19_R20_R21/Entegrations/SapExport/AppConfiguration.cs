/*
 * Holds the SAP export settings: the service address, HTTP Basic credentials, timeouts, default
 * form values, a unit factor, and the Revit parameter names used to filter busbar elements and
 * read SAP and window data. The address is read once, when the class is first used, and is shared
 * by the validation, pre-validation and SAP base URLs. FormDefaults and SpecialModuleNames are
 * single shared instances. BusbarFilter, SapParameters and WindowParameters build a fresh object
 * on every read. CreateSapClientConfig and ApplyDmzAuth turn these settings into a client
 * configuration and an authorization header.
 */
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration;
using BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport
{
    public static class AppConfiguration
    {
        public static readonly string DmzApiUrl = Services.ServiceUrls.Get("SAP_URL", "https://sap-api.example");
        /// <summary>
        /// Static initializers run in declaration order, so these aliases must stay below
        /// DmzApiUrl; if moved above it, they would capture null.
        /// </summary>
        public static readonly string ValidationApiUrl = DmzApiUrl;
        public static readonly string PreValidationApiUrl = DmzApiUrl;
        public static readonly string SapApiBaseUrl = DmzApiUrl;

        public static readonly string DmzApiUsername = "BUSBAR_PLUGIN";
        public static readonly string DmzApiPassword = "<DMZ_API_PASSWORD>";

        public static readonly int SapApiTimeoutSeconds = 120;
        public static readonly int ValidationApiTimeoutSeconds = 30;

        public static readonly string DefaultLanguageCode = "T";
        /// <summary>
        /// Millimetres per foot; for example, 2.5 ft × 304.8 = 762 mm.
        /// </summary>
        public static readonly double FeetToMmFactor = 304.8;

        /// <summary>
        /// One list instance is shared by every caller, so an Add or Remove anywhere changes it for
        /// all readers.
        /// </summary>
        public static readonly List<string> SpecialModuleNames = new List<string>
        {
            "PU21", "PU20", "PD21", "PD20",
            "PL31", "PL30", "PR31", "PR30"
        };

        /// <summary>
        /// A single shared object with settable properties; a change made by one caller is seen by
        /// every later reader.
        /// </summary>
        public static readonly FormDefaultValues FormDefaults = new FormDefaultValues
        {
            DefaultQuotationNumber = "11376002",
            DefaultUsername = "DEFAULTUSER",
            FormTitle = "SAP Export",
            AutoModeTitle = "Automatic Busbar SAP Export"
        };

        /// <summary>
        /// Expression-bodied, so each read returns a new object; a caller may change its values or
        /// its name list without affecting others.
        /// </summary>
        public static BusbarFilterCriteria BusbarFilter => new BusbarFilterCriteria
        {
            RequiredSpartValue = "10",
            RequiredStraightValue = 1,
            RequiredParameterNames = new List<string>
            {
                ParameterNames.LineId,
                ParameterNames.Spart,
                ParameterNames.Straight
            }
        };

        public static SapParameterNames SapParameters => new SapParameterNames
        {
            MaterialNumberParameter = ParameterNames.ProductCode,
            DescriptionParameter = ParameterNames.Ref,
            LineNameParameter = ParameterNames.LineName,
            LineIdParameter = ParameterNames.LineId,
            QuantityParameter = ParameterNames.Quantity,
            CountParameter = ParameterNames.Count
        };

        public static WindowParameterNames WindowParameters => new WindowParameterNames
        {
            NumberOfWindowParameter = ParameterNames.NumberOfWindow,
            NumberOfWindowBackParameter = ParameterNames.NumberOfWindowBack
        };

        public static SapClientConfiguration CreateSapClientConfig(string username, string password)
        {
            // Pairs the caller's credentials with the shared base URL and the 120-second SAP
            // timeout; the DMZ credentials are not used here.
            return new SapClientConfiguration
            {
                BaseUrl = SapApiBaseUrl,
                Username = username,
                Password = password,
                TimeoutSeconds = SapApiTimeoutSeconds
            };
        }

        public static void ApplyDmzAuth(HttpClient httpClient)
        {
            // Basic authentication needs "user:password" turned into UTF-8 bytes and then Base64.
            var combined = $"{DmzApiUsername}:{DmzApiPassword}";
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(combined));
            // Setting DefaultRequestHeaders replaces any earlier Authorization value and attaches
            // this one to every later request from the same client, so call it before sending
            // requests.
            httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", encoded);
        }

        public static void LoadFromAppConfig()
        {
        }

        public static void LoadFromEnvironment()
        {
        }
    }

    public class BusbarFilterCriteria
    {
        public string RequiredSpartValue { get; set; }
        public int RequiredStraightValue { get; set; }
        public List<string> RequiredParameterNames { get; set; }
    }

    public class FormDefaultValues
    {
        public string DefaultQuotationNumber { get; set; }
        public string DefaultUsername { get; set; }
        public string FormTitle { get; set; }
        public string AutoModeTitle { get; set; }
    }

    public class SapParameterNames
    {
        public string MaterialNumberParameter { get; set; }
        public string DescriptionParameter { get; set; }
        public string LineNameParameter { get; set; }
        public string LineIdParameter { get; set; }
        public string QuantityParameter { get; set; }
        public string CountParameter { get; set; }
    }

    public class WindowParameterNames
    {
        public string NumberOfWindowParameter { get; set; }
        public string NumberOfWindowBackParameter { get; set; }
    }

    /// <summary>
    /// WindowBackCount is nullable, so "no back-window value" can be held apart from a count of
    /// zero.
    /// </summary>
    public class WindowParameterInfo
    {
        public bool HasWindowParameters { get; set; }
        public bool HasBackWindowParameter { get; set; }
        public int WindowCount { get; set; }
        public int? WindowBackCount { get; set; }
    }
}
