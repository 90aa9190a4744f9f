using System.Text;
using Microsoft.AspNetCore.Mvc.Formatters;
using Newtonsoft.Json;

namespace Orion.Shared;

/// <summary>The input formatter for JSON Patch bodies ("application/json-patch+json") of the Local API.</summary>
public static class JsonPatchInputFormatterHelper
{
    public static IInputFormatter Get() => new JsonPatchInputFormatter();

    /// <summary>
    /// Reads only JSON Patch bodies (so it can stand first in the list) and deserializes them with
    /// Newtonsoft.Json into the action's parameter type.
    /// </summary>
    private sealed class JsonPatchInputFormatter : TextInputFormatter
    {
        public JsonPatchInputFormatter()
        {
            SupportedMediaTypes.Add("application/json-patch+json");
            SupportedEncodings.Add(Encoding.UTF8);
            SupportedEncodings.Add(Encoding.Unicode);
        }

        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context, Encoding encoding)
        {
            using var reader = new StreamReader(context.HttpContext.Request.Body, encoding);
            var body = await reader.ReadToEndAsync();
            try
            {
                return InputFormatterResult.Success(JsonConvert.DeserializeObject(body, context.ModelType));
            }
            catch (JsonException ex)
            {
                context.ModelState.TryAddModelError(context.ModelName, ex.Message);
                return InputFormatterResult.Failure();
            }
        }
    }
}
