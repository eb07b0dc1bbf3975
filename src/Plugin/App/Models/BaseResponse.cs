/*
 * Result shape with a success flag and error text, returned as JSON.
 */
namespace Plugin.App.Models
{
    public class BaseResponse
    {
        public string ErrorMessage { get; set; }
        public bool Success { get; set; }
    }
}
