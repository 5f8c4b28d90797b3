/*
 * Maps the upload URL field of a JSON response for deserialization.
 */
namespace Finch
{
    public class ActionUrl
    {
        [Newtonsoft.Json.JsonProperty("actionUploadUrl")]
        public string ActionUploadUrl { get; set; }
    }
}
