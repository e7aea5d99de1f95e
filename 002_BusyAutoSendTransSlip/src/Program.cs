/*
 * Reads recent sales vouchers for one customer from a Busy accounting company through its COM
 * interface, then sends a matching transport slip file for each voucher to that customer over a
 * WhatsApp messaging API. Main takes six positional arguments and reads connection settings from a
 * .env file. It opens the company database in one of two modes and runs a single SQL query whose
 * rows are visited in order. For each row with a party name, a file named after the voucher number
 * is looked up in TRANS_SLIP_PATH and, if found, posted with a message through
 * SendPDFViaWhatsAppAsync. When the query returns no rows, one text-only notice goes to the
 * receiver instead.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DotNetEnv;

namespace BusyAutoSendTransSlip
{
    class Program
    {
        static async Task Main(string[] args)
        {
            // Six arguments are needed, in this order: receiver number, how many vouchers to
            // fetch, company code, company name, sender WhatsApp number and a format name; with
            // fewer, the program prints a message and exits before connecting.
            if (args.Length < 6)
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

            // Load environment variables from .env file
            Env.Load();

            // Access the variables
            string busyExePath = Env.GetString("BUSY_EXE_PATH");
            string mssqlServerName = Env.GetString("MSSQL_SERVER_NAME");
            // The SQL login name is set here, while the server name and password come from the
            // .env file.
            string mssqlServerUsername = "SA";
            string mssqlServerPassword = Env.GetString("MSSQL_SERVER_PASSWORD");
            string busyCompanyDataPath = Env.GetString("BUSY_COMPANY_DATA_PATH");
            string mode = Env.GetString("MODE");
            string authToken = Env.GetString("AUTH_TOKEN");
            string appPort = Env.GetString("APP_PORT");
            string transSlipPath = Env.GetString("TRANS_SLIP_PATH");
            string api = "https://zone-b.botmastersender.com/api/v5/?action=send";

            // Create Busy API object
            Type busyType = Type.GetTypeFromProgID("Busy2L21.CFixedInterFace");
            // If the ProgID is not registered on the machine, busyType is null and CreateInstance
            // throws; the dynamic object lets the Busy calls below bind at run time.
            dynamic g_FI = Activator.CreateInstance(busyType);

            // Open Busy Data Path
            if (mode == "MSSQL")
            {
                // Only a MODE of exactly "MSSQL" (case-sensitive) opens a client-server database
                // with the SQL login; any other value, including an empty one, opens the
                // file-based company at BUSY_COMPANY_DATA_PATH.
                g_FI.OpenCSDB(busyExePath, mssqlServerName, mssqlServerUsername, mssqlServerPassword, busyCompanyCode);
            }
            else
            {
                g_FI.OpenDB(busyExePath, busyCompanyDataPath, busyCompanyCode);
            }

            Console.WriteLine("Connection successful");

            // If the count is not a number, invoiceCount stays 0, so the query becomes TOP 0,
            // returns no rows, and the not-found notice is sent.
            int.TryParse(numberOfInvoice, out int invoiceCount);
            // Single quotes are doubled so the value fits inside the SQL string literal, e.g.
            // 91'98 becomes 91''98.
            string safeReceiverId = receiverId.Replace("'", "''");

            // Fetch all Sales Invoices and their relevant information
            string invoiceSQL = $@"
            SELECT TOP {invoiceCount}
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
                      AND m.whatsappno = '{safeReceiverId}'
                )
            ORDER BY 
                TRAN1.DATE DESC, TRAN1.VCHNO DESC, TRAN1.Vchcode DESC;
            ";

            // The query keeps vouchers of type 9 whose party has an address row with whatsappno
            // equal to the receiver, sorted newest first by date, then voucher number, then code,
            // and capped at invoiceCount rows.
            dynamic invoiceRS = g_FI.GetRecordset(invoiceSQL);

            // RecordCount decides between the per-voucher loop and the single not-found notice.
            if (invoiceRS.RecordCount > 0)
            {
                // Every path through the loop body calls MoveNext before continuing; without it
                // EOF never turns true and the same row repeats.
                while (!invoiceRS.EOF)
                {
                    string vchno = invoiceRS.Fields["Vchno"].Value.ToString().Trim();
                    Console.WriteLine("Query vchno: " + vchno);
                    // After Trim, a name made only of spaces is empty, so that row is skipped.
                    string partyName = invoiceRS.Fields["PartyName"].Value.ToString().Trim();

                    // Check if PartyName is empty or null
                    if (string.IsNullOrEmpty(partyName))
                    {
                        Console.WriteLine("Skipping invoice due to missing PartyName");
                        invoiceRS.MoveNext();
                        continue;
                    }

                    // List of supported file extensions
                    string[] supportedExtensions = new[] { ".pdf", ".jpg", ".png", ".jpeg" };
                    string filePath = null;

                    // Sanitize Vchno for filenames
                    string sanitizedVchno = vchno.Replace("/", "").Replace("\\", "").Replace(" ", "").Replace("$", "");

                    // Search for matching files in TRANS_SLIP_PATH
                    foreach (var extension in supportedExtensions)
                    {
                        // Extensions are tried in list order, each first with the raw voucher
                        // number and then with the sanitized one, and the first existing file
                        // wins; e.g. vchno "GST/12" tries "GST/12.pdf" (a subfolder path), then
                        // "GST12.pdf", then the .jpg pair.
                        string potentialFilePath = System.IO.Path.Combine(transSlipPath, vchno + extension);
                        if (System.IO.File.Exists(potentialFilePath))
                        {
                            filePath = potentialFilePath;
                            break;
                        }

                        // Try to match with sanitized Vchno if the first attempt fails
                        potentialFilePath = System.IO.Path.Combine(transSlipPath, sanitizedVchno + extension);
                        if (System.IO.File.Exists(potentialFilePath))
                        {
                            filePath = potentialFilePath;
                            break;
                        }
                    }

                    // A voucher without a slip file is logged and skipped, and no message is sent
                    // for it.
                    if (filePath == null)
                    {
                        Console.WriteLine($"No file found for invoice {vchno} in {transSlipPath}");
                        invoiceRS.MoveNext();
                        continue;
                    }

                    Console.WriteLine($"Found file: {filePath}");

                    // The asterisks and underscores are WhatsApp bold and italic markers.
                    string messageText = $"Dear *{partyName}*,\nPlease find attached 'T R A N S P O R T  S L I P'.\r\n*Invoice Number:* {vchno}\n\n*As in books of:* {busyCompanyName}\n\n_This is an automatic response._";
                    Console.WriteLine("Message Text: " + messageText);

                    // whatsappNumber is posted as senderId, and receiverId is the recipient; a
                    // failed send is only logged, and the loop goes on to the next voucher.
                    var apiResponse = await SendPDFViaWhatsAppAsync(api, filePath, whatsappNumber, authToken, receiverId, messageText, attachFile: true);

                    if (!apiResponse.success)
                    {
                        Console.WriteLine($"Failed to send invoice {vchno}. Response: {apiResponse.message}");
                    }
                    else
                    {
                        Console.WriteLine($"Invoice {vchno} sent successfully.");
                    }

                    invoiceRS.MoveNext();
                    filePath = null;
                }
            }
            else
            {
                // No Sales Invoice found for the receiver
                var vchno = "";
                string messageText = string.IsNullOrEmpty(vchno)
                    ? "Transport Billy (Slip) not found for any Sales Invoice."
                    : $"Transport Billy (Slip) not found for Sales Invoice Number {vchno}.";
                // No file is attached, so only the four text fields are posted.
                var apiResponse = await SendPDFViaWhatsAppAsync(api, null, whatsappNumber, authToken, receiverId, messageText, attachFile: false);

                if (!apiResponse.success)
                {
                    Console.WriteLine($"Failed to send no record message. Response: {apiResponse.message}");
                }
                else
                {
                    Console.WriteLine("No record message sent successfully.");
                }
            }

            // Release COM objects
            System.Runtime.InteropServices.Marshal.ReleaseComObject(invoiceRS);
            // The recordset and interface object are released after both branches, once the sends
            // have finished.
            System.Runtime.InteropServices.Marshal.ReleaseComObject(g_FI);
        }

        /// <summary>
        /// Posts one multipart form with senderId, authToken, receiverId and messageText, plus an
        /// optional "uploadFile" part. It returns an anonymous object whose success and message the
        /// caller reads through dynamic.
        /// </summary>
        static async Task<dynamic> SendPDFViaWhatsAppAsync(string api, string filePath, string senderId, string authToken, string receiverId, string messageText, bool attachFile)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var content = new MultipartFormDataContent
            {
                { new StringContent(senderId), "senderId" },
                { new StringContent(authToken), "authToken" },
                { new StringContent(receiverId), "receiverId" },
                { new StringContent(messageText), "messageText" }
            };

                    // The file part is added only when attachFile is true and a path is given, so
                    // passing null with attachFile false sends text alone.
                    if (attachFile && !string.IsNullOrEmpty(filePath))
                    {
                        var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                        content.Add(new StreamContent(fileStream), "uploadFile", System.IO.Path.GetFileName(filePath));
                    }

                    HttpResponseMessage response = await client.PostAsync(api, content);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    // The response body is returned as message whether or not the status code is
                    // in the success range; only success differs.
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
                // Any exception, such as a missing file when opening the stream or a network
                // error, becomes a failed result carrying the exception message rather than
                // stopping Main.
                return new { success = false, message = ex.Message };
            }
        }
    }
}
