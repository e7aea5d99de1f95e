/*
 * Tests two console programs. When run through Mono with too few arguments, each must print one
 * message and exit with code 0. Each has a private static send method, which is loaded by assembly
 * name and invoked by reflection against a local HttpListener. The Answer method takes a single
 * request, splits its multipart body into named fields, and replies with a chosen status and the
 * body "accepted". The first call attaches the PDF and is answered with 200; the second sends text
 * only and is answered with 500.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class ConsoleProgramTests
    {
        [Theory]
        [InlineData("BusyAutoSearchInvoice.exe", "919000000001 1 C1 Acme 919000000002 Format")]
        [InlineData("BusyAutoSendTransSlip.exe", "919000000001 1 C1 Acme 919000000002")]
        public void TooFewArgumentsPrintTheMessageAndStop(string exe, string args)
        {
            // Each run gets a fresh empty working folder.
            var (exitCode, output) = Helpers.Run(exe, args, Helpers.NewFolder());

            Assert.Equal(0, exitCode);
            Assert.Equal("Please provide the receiverId as a command-line argument.", output.Trim());
        }

        [Theory]
        [InlineData("BusyAutoSearchInvoice")]
        [InlineData("BusyAutoSendTransSlip")]
        public async Task SendPostsTheFormFieldsAndReportsTheStatus(string program)
        {
            // The method is private and static, so both NonPublic and Static are needed to find
            // it.
            MethodInfo send = Assembly.Load(program).GetType(program + ".Program")
                .GetMethod("SendPDFViaWhatsAppAsync", BindingFlags.NonPublic | BindingFlags.Static);
            // FreePort supplies an unused port, and the query string is kept as part of the URL
            // the method posts to.
            string api = $"http://127.0.0.1:{Helpers.FreePort()}/api/v5/?action=send";
            string slip = Path.Combine(Helpers.NewFolder(), "INV42.pdf");
            File.WriteAllText(slip, "%PDF-1.4 slip");

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(api.Substring(0, api.IndexOf("api/")));
                listener.Start();

                // Answer starts waiting before the call, so the request has a listener, and is
                // awaited only after the call returns.
                var withFile = Answer(listener, HttpStatusCode.OK);
                var sent = await Call(send, api, slip, true);
                var fields = await withFile;
                Assert.True(sent.success);
                Assert.Equal("accepted", sent.message);
                Assert.Equal("919000000002", fields["senderId"]);
                Assert.Equal("token-1", fields["authToken"]);
                Assert.Equal("919000000001", fields["receiverId"]);
                Assert.Equal("Dear *Acme*,\nslip", fields["messageText"]);
                // A file part is keyed as name plus ":" plus filename, so this checks the part's
                // name, its file name and its content at once.
                Assert.Equal("%PDF-1.4 slip", fields["uploadFile:INV42.pdf"]);

                var textOnly = Answer(listener, HttpStatusCode.InternalServerError);
                sent = await Call(send, api, slip, false);
                fields = await textOnly;
                Assert.False(sent.success);
                // The 500 reply makes success false, but message still carries the reply body.
                Assert.Equal("accepted", sent.message);
                // Without the attach flag, only the four text fields are posted and there is no
                // file part.
                Assert.Equal(new[] { "authToken", "messageText", "receiverId", "senderId" }, fields.Keys.OrderBy(k => k));
            }
        }

        private static async Task<(bool success, string message)> Call(MethodInfo send, string api, string file, bool attach)
        {
            // Arguments in order: API URL, file path, senderId, authToken, receiverId, messageText
            // and the attach flag, matching the fields asserted above.
            var task = (Task)send.Invoke(null, new object[] { api, file, "919000000002", "token-1", "919000000001", "Dear *Acme*,\nslip", attach });
            await task;
            // The task's result type is not known here, so Result and its success and message
            // properties are read by reflection.
            object result = task.GetType().GetProperty("Result").GetValue(task);
            return ((bool)result.GetType().GetProperty("success").GetValue(result),
                    (string)result.GetType().GetProperty("message").GetValue(result));
        }

        // Takes one request, answers it with the status, and returns its form fields by name
        // (a file part as "name:filename").
        private static async Task<Dictionary<string, string>> Answer(HttpListener listener, HttpStatusCode status)
        {
            var context = await listener.GetContextAsync();
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string boundary = Regex.Match(context.Request.ContentType, "boundary=\"?([^\";]+)").Groups[1].Value;
            var fields = new Dictionary<string, string>();
            // Splitting on "--boundary" yields a preamble, one piece per part and a closing "--"
            // piece. Only pieces the field pattern matches are kept.
            foreach (string part in body.Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                // Group 1 is the field name, the optional group 2 the filename, and group 3 the
                // text between the blank line and the final CRLF. For example, name="senderId", a
                // blank line, then 919000000002 gives senderId → 919000000002.
                var field = Regex.Match(part, "name=\"?([^\";\r]+)\"?(?:; filename=\"?([^\";\r]+)\"?)?.*?\r\n\r\n(.*)\r\n$", RegexOptions.Singleline);
                if (field.Success)
                    fields[field.Groups[1].Value + (field.Groups[2].Success ? ":" + field.Groups[2].Value : "")] = field.Groups[3].Value;
            }
            // The status must be set before the body is written, because writing starts the
            // response.
            context.Response.StatusCode = (int)status;
            byte[] reply = Encoding.UTF8.GetBytes("accepted");
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
            return fields;
        }
    }
}
