/*
 * Compresses the current ASP.NET response when the client's Accept-Encoding header names gzip or
 * deflate. It wraps Response.Filter in a System.IO.Compression stream and reports the choice in
 * Content-Encoding. GZipEncodePage and DoCompression are separate entry points with opposite
 * preferences: the first picks deflate when both are offered, the second picks gzip. Both read
 * HttpContext.Current, so they need a live request.
 */
using System;
using System.Web;
using System.IO.Compression;

namespace WebPMS.Config
{
    public class GZip
    {
        public GZip() { }
        #region Gzip Function
        public static bool IsGZipSupported()
        {
            string sAcceptEncoding = HttpContext.Current.Request.Headers["Accept-Encoding"];
            // The match is a case-sensitive substring test, so a header such as "x-gzip" also
            // counts while "GZIP" does not.
            if (!string.IsNullOrEmpty(sAcceptEncoding) && (sAcceptEncoding.Contains("gzip") || sAcceptEncoding.Contains("deflate")))
                return true;
            else return false;
        }

        public static void GZipEncodePage()
        {
            try
            {
                HttpResponse objResponse = HttpContext.Current.Response;
                if (IsGZipSupported())
                {
                    string acceptEncoding = HttpContext.Current.Request.Headers["Accept-Encoding"];
                    // When the client accepts both encodings, deflate wins here.
                    if (acceptEncoding.Contains("deflate"))
                    {
                        objResponse.Filter = new DeflateStream(objResponse.Filter, CompressionMode.Compress);
                        objResponse.AppendHeader("Content-Encoding", "deflate");
                    }
                    else
                    {
                        objResponse.Filter = new GZipStream(objResponse.Filter, CompressionMode.Compress);
                        objResponse.AppendHeader("Content-Encoding", "gzip");
                    }
                }
                // Vary is sent whether or not the body was compressed, so shared caches keep the
                // compressed and plain copies apart.
                objResponse.AppendHeader("Vary", "Accept-Encoding");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void DoCompression()
        {
            HttpContext context = HttpContext.Current;
            HttpRequest request = context.Request;
            string acceptEncoding = request.Headers["Accept-Encoding"];
            HttpResponse response = context.Response;

            if (!String.IsNullOrEmpty(acceptEncoding))
            {
                // Upper-casing makes the match case-insensitive, unlike IsGZipSupported; gzip is
                // preferred when both are listed.
                acceptEncoding = acceptEncoding.ToUpperInvariant();

                if (acceptEncoding.Contains("GZIP"))
                {
                    response.Filter = new GZipStream(context.Response.Filter, CompressionMode.Compress);
                    response.AppendHeader("Content-encoding", "gzip");
                }
                else if (acceptEncoding.Contains("DEFLATE"))
                {
                    response.Filter = new DeflateStream(context.Response.Filter, CompressionMode.Compress);
                    response.AppendHeader("Content-encoding", "deflate");
                }
            }

            // Sets Vary through the output cache policy instead of appending a raw header.
            response.Cache.VaryByHeaders["Accept-Encoding"] = true;
        }
        #endregion
    }
}
