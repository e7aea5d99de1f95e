/*
 * Looks up a voucher by number in a company database reached through a COM object, turns each
 * match into a PDF and posts it with a text message to an HTTP endpoint. Main takes seven
 * command-line arguments and settings from a .env file, then opens the database in one of two
 * modes. It builds one query from the requesting number and the number typed in the incoming
 * message. Each usable row is rendered by GenerateInvoicePDF and sent by SendPDFViaWhatsAppAsync,
 * and when nothing matches a text-only reply is sent instead. The one COM object, g_FI, serves
 * both the query and the PDF step and is released at the end.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DotNetEnv;
using System.IO;

namespace BusyAutoSearchInvoice
{
    class Program
    {
        static async Task Main(string[] args)
        {
            // Arguments are read by position, so all seven must be present and in order: receiver,
            // (unused here) count, company code, company name, sender number, print format and
            // message text.
            if (args.Length < 7)
            {
                Console.WriteLine("Please provide the receiverId as a command-line argument.");
                return;
            }

            string receiverId = args[0];
            string numberOfInvoice = args[1];
            string busyCompanyCode = args[2];
            string busyCompanyName = args[3];
            string whatsappNumber = args[4];
            string invoiceFormatName = args[5];
            string messageTextRec = args[6];

            // Env.Load reads a .env file into environment variables so the GetString calls below
            // can find the paths, server name, password, mode and token.
            Env.Load();

            string busyExePath = Env.GetString("BUSY_EXE_PATH");
            string mssqlServerName = Env.GetString("MSSQL_SERVER_NAME");
            string mssqlServerUsername = "SA";
            string mssqlServerPassword = Env.GetString("MSSQL_SERVER_PASSWORD");
            string busyCompanyDataPath = Env.GetString("BUSY_COMPANY_DATA_PATH");
            string mode = Env.GetString("MODE");
            string authToken = Env.GetString("AUTH_TOKEN");
            string appPort = Env.GetString("APP_PORT");
            string api = "https://zone-b.botmastersender.com/api/v5/?action=send";

            // If the ProgID is not registered, GetTypeFromProgID returns null and CreateInstance
            // throws, ending the program before any query.
            Type busyType = Type.GetTypeFromProgID("Busy2L21.CFixedInterFace");
            dynamic g_FI = Activator.CreateInstance(busyType);
            // The comparison is exact and case-sensitive, so any other MODE value, including
            // "mssql", opens the database from the data path instead.
            if (mode == "MSSQL")
            {
                g_FI.OpenCSDB(busyExePath, mssqlServerName, mssqlServerUsername, mssqlServerPassword, busyCompanyCode);
            }
            else
            {
                g_FI.OpenDB(busyExePath, busyCompanyDataPath, busyCompanyCode);
            }

            Console.WriteLine("Connection successful");

            // Doubling each single quote lets the receiver id sit inside the quoted SQL literal
            // below. For example O'Neil becomes O''Neil.
            string safeReceiverId = receiverId.Replace("'", "''");
            long invoiceNumber;
            // Anything that does not parse as a whole number becomes the bare SQL word NULL. "=
            // NULL" is never true, so a bad number yields zero rows and the "no record" reply. A
            // parsed value is written back from the long, so only digits and a sign reach the
            // query, and it is quoted, so VchNo, a text column, is compared as text: a voucher
            // number with letters or slashes would fail a conversion to a number.
            string safeInvoiceNumber = long.TryParse(messageTextRec.Trim(), out invoiceNumber) ? "'" + invoiceNumber + "'" : "NULL";

            // Rows must belong to a party with an address record carrying the requesting number.
            // VchNo is trimmed before comparing, so message " 1045 " gives '1045' and still
            // matches a stored " 1045". A leading zero is lost in parsing, though: "0045" becomes
            // '45' and won't match "0045".
            string invoiceSQL = @"
                SELECT
                    TRAN1.DATE,
                    TRAN1.VCHNO as Vchno,
                    Vchcode,
                    (SELECT TOP 1 NameAlias FROM Help1 AS H1 WHERE H1.NameOrAlias = 1 AND H1.Code = TRAN1.MasterCode1) AS PartyName,
                    TRAN1.VchamtBaseCur AS TotalAmt,
                    (SELECT whatsappno FROM MasterAddressInfo AS m WHERE m.MasterCode = TRAN1.MasterCode1 AND m.whatsappno IS NOT NULL) AS whatsappno
                FROM 
                    TRAN1
                WHERE 
                    TRAN1.VCHTYPE = 9
                    AND EXISTS (
                        SELECT 1 
                        FROM MasterAddressInfo AS m 
                        WHERE m.MasterCode = TRAN1.MasterCode1 
                          AND m.whatsappno = '" + safeReceiverId + @"'
                    )
                    AND LTRIM(RTRIM(TRAN1.VchNo)) = " + safeInvoiceNumber + @"
                ORDER BY 
                    TRAN1.DATE DESC, TRAN1.VCHNO DESC, TRAN1.Vchcode DESC;
            ";

            dynamic invoiceRS = g_FI.GetRecordset(invoiceSQL);

            // Every matching row is handled, newest date first, so one number shared by several
            // vouchers produces one message per voucher.
            if (invoiceRS.RecordCount > 0)
            {
                while (!invoiceRS.EOF)
                {
                    // Slashes and backslashes are stripped because these values become part of a
                    // file name. A database NULL arrives as DBNull, whose ToString is empty.
                    string vchno = invoiceRS.Fields["Vchno"].Value.ToString().Trim().Replace("/", "")
                                                                      .Replace("\\", "");

                    string partyName = invoiceRS.Fields["PartyName"].Value.ToString().Trim().Replace("/", "")
                                                                      .Replace("\\", "");

                    // MoveNext must run before continue, or the loop would read the same row
                    // forever.
                    if (string.IsNullOrEmpty(partyName))
                    {
                        Console.WriteLine("Skipping invoice due to missing PartyName");
                        invoiceRS.MoveNext();
                        continue;
                    }


                    long vchcode = Convert.ToInt64(invoiceRS.Fields["Vchcode"].Value);

                    string invoiceDirectoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "salseInvoice");

                    if (!Directory.Exists(invoiceDirectoryPath))
                    {
                        Directory.CreateDirectory(invoiceDirectoryPath);
                    }

                    // The path has no extension, and GenerateInvoicePDF is expected to add ".pdf".
                    // For example party "A/B Traders" and number "12/3" give "AB
                    // Traders_123_invoice". A later run for the same pair overwrites that file.
                    string invoiceFilePath = Path.Combine(invoiceDirectoryPath, partyName + "_" + vchno + "_invoice");
                    // Failures here are only logged, so sending still goes ahead. If no PDF
                    // exists, opening it in the send step throws, and that is reported as a failed
                    // send.
                    GenerateInvoicePDF(g_FI, vchcode, invoiceFilePath, invoiceFormatName);

                    string pdfFilePath = invoiceFilePath + ".pdf";
                    Console.WriteLine("PDF file path: " + pdfFilePath);



                    string messageText = $"Dear *{partyName}*,\nPlease find attached 'I N V O I C E'.\r\n"
                                       + $"*Invoice Number:* {vchno}\n\n*As in books of:* {busyCompanyName}\n\n_This is an automatic response._";

                    Console.WriteLine($"Message Text: {messageText}");

                    // The configured number is passed as the sender and the requesting id as the
                    // receiver, so the reply goes back to whoever asked.
                    var apiResponse = await SendPDFViaWhatsAppAsync(api, pdfFilePath, whatsappNumber, authToken, receiverId, messageText, true);

                    if (!apiResponse.success)
                    {
                        Console.WriteLine($"Failed to send invoice {vchno}. Response: {apiResponse.message}");
                    }
                    else
                    {
                        Console.WriteLine($"Invoice {vchno} sent successfully.");
                    }

                    invoiceRS.MoveNext();
                }
            }
            else
            {
                Console.WriteLine("No matching records found.");
                string messageText = $"No matching records found associated with this number.";
                // No file path and attachFile false make the same endpoint send just the text.
                var apiResponse =  await SendPDFViaWhatsAppAsync(api, null, whatsappNumber, authToken, receiverId, messageText, false);

                if (!apiResponse.success)
                {
                    Console.WriteLine($"Failed to send no record message. Response: {apiResponse.message}");
                }
                else
                {
                    Console.WriteLine("No record message sent successfully.");
                }
            }

            // Release COM objects after use
            System.Runtime.InteropServices.Marshal.ReleaseComObject(invoiceRS);
            // Neither release runs if an earlier step throws, since they are not in a finally
            // block.
            System.Runtime.InteropServices.Marshal.ReleaseComObject(g_FI);
        }





        /// <summary>
        /// Asks the COM object to render voucher vchcode with the named print format to filePath. A
        /// false result or an exception is written to the console and not passed back to the
        /// caller.
        /// </summary>
        private static void GenerateInvoicePDF(dynamic g_FI, long vchcode, string filePath, string formatName)
        {
            try
            {
                Console.WriteLine("Generating PDF...");
                bool result = g_FI.GeneratePDFForInvoice(vchcode, filePath, formatName);

                if (result)
                {
                    Console.WriteLine("Invoice PDF generated successfully.");
                }
                else
                {
                    Console.WriteLine("Failed to generate invoice PDF.");
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }



        /// <summary>
        /// Posts a multipart form with sender, token, receiver and text fields, adding the file as
        /// uploadFile only when attachFile is true and a path is given. The result is an anonymous
        /// object read through dynamic, with success true only for a 2xx status. Any exception,
        /// such as a missing file or network error, becomes success false with the exception
        /// message, so callers never see a throw.
        /// </summary>
        private static async Task<dynamic> SendPDFViaWhatsAppAsync(string api, string filePath, string senderId, string authToken, string receiverId, string messageText, bool attachFile)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var content = new MultipartFormDataContent();

                    content.Add(new StringContent(senderId), "senderId");
                    content.Add(new StringContent(authToken), "authToken");
                    content.Add(new StringContent(receiverId), "receiverId");
                    content.Add(new StringContent(messageText), "messageText");

                    // A null or empty path skips the attachment even when attachFile is true,
                    // leaving a text-only post.
                    if (attachFile && !string.IsNullOrEmpty(filePath))
                    {
                        var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                        content.Add(new StreamContent(fileStream), "uploadFile", Path.GetFileName(filePath));
                    }

                    var response = await client.PostAsync(api, content);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        return new { success = true, message = responseContent };
                    }
                    else
                    {
                        return new { success = false, message = responseContent };
                    }
                }
            }
            catch (Exception ex)
            {
                return new { success = false, message = ex.Message };
            }
        }
    }
}
