/*
 * Validates uploaded XML files against an XSD chosen by name from the configured xsd folder, and
 * converts uploaded UTF-8 text to ISO-8859-1. The constructor fixes the xsd folder from the
 * base-path setting. Each action takes its files from the current request's uploads through
 * getRequestFiles.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.IO;
using System.Web;
using System.Net.Http;
using System.Web.Http;
using System.Text;
using System.Collections.Generic;
using System.Web.Configuration;
using System.Net;
using GlobalLoggerNs;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace AlertViewerApi.Controllers
{

    public class XmlValidateController : BaseApiController
    {
        private String rootpath;
        public XmlValidateController()
        {
            string bp = WebConfigurationManager.AppSettings["base-path"];
            rootpath = HttpContext.Current.Server.MapPath("~/" + bp + "/xsd/");
        }

        [HttpPut]
        [Route("api/v1/xmlvalidate/{xsdpath}")]
        [Authorize]
        public IHttpActionResult PutXmlValidate(string xsdpath)
        {
            HttpRequest request = HttpContext.Current.Request;
            List<HttpPostedFile> files = getRequestFiles(request);

            //validate xsd
            string rootFull = Path.GetFullPath(rootpath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The schema path must resolve inside the xsd folder; a path that escapes it answers
            // 404 before any file is opened.
            if (!Path.GetFullPath(rootpath + xsdpath).StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                return NotFound();
            }
            XmlTextReader xsdFile = new XmlTextReader(rootpath + xsdpath);
            // External resources referenced from the schema are not resolved.
            xsdFile.XmlResolver = null;
            bool xsdIsValid = true;
            XmlSchema schema;
            try
            {
                // Any warning or error while reading the schema marks it invalid. The request then
                // fails with an exception before any upload is checked.
                schema = XmlSchema.Read(xsdFile, (object sender, ValidationEventArgs args) =>
                {
                    if (args.Severity == XmlSeverityType.Warning || args.Severity == XmlSeverityType.Error)
                    {
                        GlobalLogger.log("Error reading XSD: " + args.Message, LogLevel.Level.Info, this);
                        xsdIsValid = false;
                    }
                });
            }
            finally
            {
                xsdFile.Close();
            }
            if (!xsdIsValid)
            {
                throw new Exception("Error in XSD");
            }

            List<string> results = new List<string>();
            foreach (HttpPostedFile hpf in files)
            {
                try
                {
                    GlobalLogger.log("Validating file: " + hpf.FileName, LogLevel.Level.Info);
                    string result = "";
                    XmlDocument doc = new XmlDocument();
                    // Each upload is validated against the same schema, and external references in
                    // the document are not resolved.
                    doc.XmlResolver = null;
                    doc.Load(hpf.InputStream);
                    doc.Schemas.Add(schema);

                    doc.Validate((object sender, ValidationEventArgs args) =>
                    {
                        if (args.Severity == XmlSeverityType.Warning || args.Severity == XmlSeverityType.Error)
                        {
                            GlobalLogger.log("Error validating XML: " + args.Message, LogLevel.Level.Info, this);
                            // Messages are joined with newlines, so two problems give
                            // "first\nsecond". A file with no messages reports "OK". Results keep
                            // the order of the uploads.
                            result = (result == "" ? "" : result + "\n") + args.Message;
                        }
                    });
                    if (result == "")
                    {
                        result = "OK";
                    }
                    results.Add(result);
                }
                catch (Exception e)
                {

                    // A single file that fails to load or validate ends the whole request with a
                    // 500, and results already gathered are discarded.
                    return InternalServerError(e);
                }
            }

            return Ok(results);
        }

        [HttpPut]
        [Route("api/v1/isoencode")]
        [Authorize]
        public HttpResponseMessage PutIsoencode()
        {
            HttpRequest request = HttpContext.Current.Request;
            List<HttpPostedFile> files = getRequestFiles(request);

            List<byte []> res = new List<byte[]>();
            foreach (HttpPostedFile hpf in files)
            {
                try
                {
                    // Decodes the bytes as UTF-8 and re-encodes them as Latin-1, so "é" shrinks
                    // from two bytes to one. Characters outside Latin-1 become '?' through the
                    // encoder's default replacement.
                    Encoding isoEncoder = Encoding.GetEncoding("ISO-8859-1");
                    Encoding sourceEncoder = Encoding.UTF8;
                    MemoryStream ms = new MemoryStream();
                    hpf.InputStream.CopyTo(ms);
                    byte[] inputBuffer = ms.ToArray();
                    byte[] fileBytes = Encoding.Convert(sourceEncoder, isoEncoder, inputBuffer);
                    res.Add(fileBytes);
                    
                }
                catch (Exception e)
                {

                    return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                    {
                        Content = new StringContent(e.Message)
                    };
                }
            }

            // With no uploads, the response is a 500 with a short message.
            if (res.Count == 0)
            {
                return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent( "No files supplied")
                };
            }
            // Every upload is converted, but only the first result is returned, named after the
            // first uploaded file.
            HttpResponseMessage outp = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(res[0]) };
            outp.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = files[0].FileName };
            outp.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return outp;

        }

    }
}
