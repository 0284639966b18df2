/*
 * Numeric error codes, grouped into ranges by hundreds: general failures below 100, family,
 * parameter and geometry handling from 100, connectors and element moves at 200, matrix and
 * transform math at 300, downloads at 400, element processing at 500, missing data at 600, export
 * at 700, and document, AI and UI failures from 2000.
 */
namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Exceptions
{
    public enum ErrorCode
    {
        /// <summary>
        /// Values start at 1, so an unset ErrorCode, whose default is 0, matches no named member.
        /// </summary>
        Unknown = 1,
        FileNotFound = 2,
        JsonParsingError = 3,

        FamilyLoadFailed = 100,
        FamilySymbolNotFound = 101,
        FamilyActivationFailed = 102,

        ParameterNotFound = 103,
        ParameterValueSetFailed = 104,
        FamilyNeutralDirectionParts = 105,
        ElementProcessingSkipped = 106,
        DownloadFailed = 107,
        TransformationFailed = 108,
        GeometryProcessingFailed = 109,

        ConnectorNotFound = 200,
        ConnectorMatchingFailed = 201,
        ElementTransformFailed = 202,
        ElementRotationFailed = 203,
        ElementMoveFailed = 204,

        MatrixConversionFailed = 300,
        TransformCalculationFailed = 301,


        FamilyDownloadFailed = 400,
        NetworkConnectionFailed = 401,

        ElementProcessingFailed = 500,
        ChildElementProcessingFailed = 501,
        RootElementProcessingFailed = 502,

        NotFoundData = 600,

        ExportFailed = 700,

        DocumentProcessingFailed = 2000,
        AIProcessingFailed = 2001,
        InformationExtractionFailed = 2002,
        JsonGenerationFailed = 2003,
        JsonValidationFailed = 2004,
        AIAgentProcessingFailed = 2005,
        UIError = 2006
    }
}
