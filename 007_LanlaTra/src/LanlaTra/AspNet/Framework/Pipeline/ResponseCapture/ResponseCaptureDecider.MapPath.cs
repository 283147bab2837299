using System;
using System.Web;

namespace LanlaTra.AspNet.Framework.Pipeline.ResponseCapture
{
    public partial class ResponseCaptureDecider
    {
        /// <summary>
        /// The physical path of <paramref name="path"/>; false where ASP.NET refuses to map it
        /// (a path outside the application, or not of legal form).
        /// </summary>
        private static bool TryMapPath(string path, HttpRequestBase request, out string filePath)
        {
            try
            {
                filePath = request.MapPath(path);
                return true;
            }
            catch (Exception e) when (e is HttpException || e is ArgumentException || e is InvalidOperationException)
            {
                filePath = null;
                return false;
            }
        }
    }
}
