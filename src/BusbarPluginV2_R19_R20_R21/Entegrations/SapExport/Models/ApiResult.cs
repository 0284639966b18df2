/*
 * Wraps a call outcome: Success sets Data, while Failure leaves Data at its default and fills
 * ErrorMessage and the optional Details, so callers should test IsSuccess before reading Data.
 */
namespace BusbarPluginV2_R19_R20_R21.Entegrations.SapExport.Models
{
    public class ApiResult<T>
    {
        public bool IsSuccess { get; set; }
        public T Data { get; set; }

        public string ErrorMessage { get; set; }
        public string Details { get; set; }

        public static ApiResult<T> Success(T data) =>
            new() { IsSuccess = true, Data = data };

        public static ApiResult<T> Failure(string errorMessage, string details = null) =>
            new() { IsSuccess = false, ErrorMessage = errorMessage, Details = details };
    }
}
