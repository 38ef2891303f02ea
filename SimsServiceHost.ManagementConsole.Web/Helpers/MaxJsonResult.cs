/*
 * Writes the result's Data to the response with a JavaScriptSerializer whose length limit comes
 * from MaxJsonLength. Before that it enforces JsonRequestBehavior and sets the content type and
 * encoding.
 */
using System;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace SimsServiceHost.ManagementConsole.Web.Helpers
{
    /// <summary>
    /// A JsonResult with the MaxJsonLength setting that MVC 3's JsonResult lacks.
    /// </summary>
    public class MaxJsonResult : JsonResult
    {
        /// <summary>
        /// Passed unchanged to the serializer each time the result runs, and the property starts at
        /// 0, so callers set it.
        /// </summary>
        public int MaxJsonLength { get; set; }

        public override void ExecuteResult(ControllerContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (JsonRequestBehavior == JsonRequestBehavior.DenyGet
                && string.Equals(context.HttpContext.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("JSON GET requests are not allowed for this action.");
            }

            var response = context.HttpContext.Response;
            response.ContentType = string.IsNullOrEmpty(ContentType) ? "application/json" : ContentType;
            if (ContentEncoding != null)
            {
                response.ContentEncoding = ContentEncoding;
            }

            // With null Data the response carries only the content type and encoding, and no body.
            if (Data != null)
            {
                response.Write(new JavaScriptSerializer { MaxJsonLength = MaxJsonLength }.Serialize(Data));
            }
        }
    }
}
