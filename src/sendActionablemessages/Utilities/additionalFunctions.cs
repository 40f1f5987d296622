/*
 * Runs the card sender's SQL lookups and fills and mails its cards. Every lookup goes through
 * Select, which runs a parameterized query and returns the rows as a JSON array string, such as
 * [{"Authorize":"true"}], so callers parse JSON rather than read rows. A card method first GETs
 * the back end's data through GetApiDataAsync where its card shows such data. It then hands
 * SendCardAsync a card name, the context string ouid~langid~role and its own {{name}} values, and
 * SendCardAsync fills the template and posts the mail to Graph. One static HttpClient serves every
 * request, and one static lock serializes log appends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using sendActionablemessages.Model;

namespace sendActionablemessages.Utilities
{
    /// <summary>
    /// The card sender's log file, its caller check, its lookups in SQL (each answers the rows as a JSON
    /// array) and the cards that it fills from Cards/ and mails to the sender through Microsoft Graph.
    /// </summary>
    public class additionalFunctions
    {
        /// <summary>
        /// Static, so every instance shares one lock and concurrent requests in this process never
        /// interleave lines in the same day's file.
        /// </summary>
        private static readonly object logLock = new object();
        /// <summary>
        /// One client shared by GetApiDataAsync and SendCardAsync across all instances; each
        /// request sets its own headers, so the client has no default headers.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Supplies graphUrl and userName, which form the sendMail URL in SendCardAsync.
        /// </summary>
        private readonly OAMConnector oamConnector;
        /// <summary>
        /// Holds the client id and secret checked by IsAuthorizedUser and the apiurl that the help
        /// and error cards use as their action URL.
        /// </summary>
        private readonly RVW _rvwSettings;
        private readonly additionalInfo additionalInfo;

        public additionalFunctions(OAMConnector oamConnector, RVW rvwSettings, additionalInfo additionalInfo)
        {
            this.oamConnector = oamConnector;
            _rvwSettings = rvwSettings;
            this.additionalInfo = additionalInfo;
        }

        /// <summary>
        /// Appends one line, "HH:mm:ss.fff text", to log_yyyyMMdd.txt under path and creates the
        /// directory first if needed. The local date in the name means a new file starts each day,
        /// and a call at 14:05:09.120 writes "14:05:09.120 text".
        /// </summary>
        public void CreateLogFiles(string path, string text)
        {
            lock (logLock)
            {
                Directory.CreateDirectory(path);
                File.AppendAllText(Path.Combine(path, "log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
        }

        /// <summary>
        /// The caller is the back end that queues the cards: it signs in with the RVW client id and secret.
        /// </summary>
        public bool IsAuthorizedUser(string user, string password) =>
            user == _rvwSettings.Client_id && password == _rvwSettings.ClientSecret;

        /// <summary>
        /// EXISTS makes the query return exactly one row, [{"Authorize":"true"}] or
        /// [{"Authorize":"false"}], even when a subject is stored twice, so callers can read the
        /// first element without checking for an empty array.
        /// </summary>
        public string GetMailsubjectAuth(string mailSubject, string connectionString) =>
            Select(connectionString, "SELECT CASE WHEN EXISTS (SELECT 1 FROM adaptive_card_subject WHERE mail_subject = @subject) THEN 'true' ELSE 'false' END AS Authorize",
                ("@subject", mailSubject));

        /// <summary>
        /// Gives one row per matching subject row, or [] when the subject is unknown.
        /// </summary>
        public string getCardname(string mailSubject, string connectionString) =>
            Select(connectionString, "SELECT card_name FROM adaptive_card_subject WHERE mail_subject = @subject", ("@subject", mailSubject));

        /// <summary>
        /// LOWER on both sides makes mail ids match regardless of case within one ou_id; a
        /// mixed-case mail id finds a stored lower-case one.
        /// </summary>
        public string GetEmployeeNo(string mailId, string ouid, string connectionString) =>
            Select(connectionString, "SELECT employee_no AS EmployeeNo FROM adaptive_card_employee WHERE LOWER(mail_id) = LOWER(@mailId) AND ou_id = @ouid",
                ("@mailId", mailId), ("@ouid", ouid));

        /// <summary>
        /// Matches employee_no exactly within ou_id and gives [{"userName":...}], or [] when there
        /// is no such employee.
        /// </summary>
        public string GetUserDetails(string employeeNo, string ouid, string connectionString) =>
            Select(connectionString, "SELECT user_name AS userName FROM adaptive_card_employee WHERE employee_no = @employeeNo AND ou_id = @ouid",
                ("@employeeNo", employeeNo), ("@ouid", ouid));

        /// <summary>
        /// Same case-insensitive mail id match as GetEmployeeNo, but against the customer table,
        /// giving [{"CustomerId":...}] or [].
        /// </summary>
        public string GetCustId(string mailId, string ouid, string connectionString) =>
            Select(connectionString, "SELECT customer_id AS CustomerId FROM adaptive_card_customer WHERE LOWER(mail_id) = LOWER(@mailId) AND ou_id = @ouid",
                ("@mailId", mailId), ("@ouid", ouid));

        public string GetCustomerUserDetails(string customerId, string ouid, string connectionString) =>
            Select(connectionString, "SELECT customer_name AS CustomerName FROM adaptive_card_customer WHERE customer_id = @customerId AND ou_id = @ouid",
                ("@customerId", customerId), ("@ouid", ouid));

        /// <summary>
        /// Authorizes the user for the subject through the component the subject belongs to: the
        /// answer is true only if adaptive_card_component lists that component for userName in
        /// ouid.
        /// </summary>
        public string GetComponentAuth(string mailSubject, string userName, string ouid, string connectionString) =>
            Select(connectionString, "SELECT CASE WHEN EXISTS (SELECT 1 FROM adaptive_card_component c JOIN adaptive_card_subject s ON s.component_name = c.component_name" +
                " WHERE s.mail_subject = @subject AND c.user_name = @userName AND c.ou_id = @ouid) THEN 'true' ELSE 'false' END AS Authorize",
                ("@subject", mailSubject), ("@userName", userName), ("@ouid", ouid));

        /// <summary>
        /// The same check as GetComponentAuth, but starting from a mail id. The employee row with
        /// that mail id in the same ou_id supplies the user_name, which must hold the subject's
        /// component.
        /// </summary>
        public string getPartAuthdetails(string mailId, string mailSubject, string ouid, string connectionString) =>
            Select(connectionString, "SELECT CASE WHEN EXISTS (SELECT 1 FROM adaptive_card_component c JOIN adaptive_card_subject s ON s.component_name = c.component_name" +
                " JOIN adaptive_card_employee e ON e.user_name = c.user_name AND e.ou_id = c.ou_id" +
                " WHERE s.mail_subject = @subject AND LOWER(e.mail_id) = LOWER(@mailId) AND c.ou_id = @ouid) THEN 'true' ELSE 'false' END AS Authorize",
                ("@subject", mailSubject), ("@mailId", mailId), ("@ouid", ouid));

        /// <summary>
        /// Builds the timesheet card. The back end is called only when apiEnabled is exactly
        /// "true"; otherwise data stays null and the card gets an empty FactSet.
        /// </summary>
        public async Task GetTimesheetCardjsonAsync(string employeeNo, string mailId, string ouid, string connectionString, string apiurl, string langid, string role, string mailSubject,
            string accessToken, string filePath, string originator, string requestId, string upeEnabled, string apiEnabled, string apiAccessToken, string baseAddress)
        {
            JToken data = apiEnabled == "true" ? await GetApiDataAsync(baseAddress, "coreapiops/v1/timesheetbooking/employees/" + employeeNo, apiAccessToken, ouid, langid, role) : null;
            // The messageId ouid~langid~role, for example 10~1~EMPLOYEE, goes into the card so an
            // action posted from it carries the context back. The action host splits it into its
            // three context headers.
            await SendCardAsync("timesheet", mailId, mailSubject, accessToken, filePath, originator, apiurl, ouid + "~" + langid + "~" + role, data,
                new Dictionary<string, string> { ["employeeNo"] = employeeNo, ["requestId"] = requestId, ["upeEnabled"] = upeEnabled });
        }

        public async Task GetCustomerReqjsonAsync(string customerId, string mailId, string ouid, string connectionString, string apiurl, string langid, string role, string mailSubject,
            string accessToken, string filePath, string originator)
        {
            await SendCardAsync("customerrequest", mailId, mailSubject, accessToken, filePath, originator, apiurl, ouid + "~" + langid + "~" + role, null,
                new Dictionary<string, string> { ["customerId"] = customerId });
        }

        public async Task getPartcreatejsonAsync(string mailId, string ouid, string connectionString, string apiurl, string langid, string role, string mailSubject,
            string accessToken, string filePath, string originator)
        {
            await SendCardAsync("partcreate", mailId, mailSubject, accessToken, filePath, originator, apiurl, ouid + "~" + langid + "~" + role, null,
                new Dictionary<string, string>());
        }

        public async Task GetTimesheetAuthjsonAsync(string employeeNo, string mailId, string ouid, string connectionString, string apiurl, string langid, string role, string mailSubject,
            string accessToken, string filePath, string originator, string requestId, string upeEnabled, string apiAccessToken, string baseAddress)
        {
            // Unlike the timesheet card, this one always fetches the employee's pending entries. A
            // failed call throws out of GetApiDataAsync, so no mail is sent.
            JToken data = await GetApiDataAsync(baseAddress, "coreapiops/v1/timesheetbooking/employees/" + employeeNo + "/pending", apiAccessToken, ouid, langid, role);
            await SendCardAsync("timesheetauth", mailId, mailSubject, accessToken, filePath, originator, apiurl, ouid + "~" + langid + "~" + role, data,
                new Dictionary<string, string> { ["employeeNo"] = employeeNo, ["requestId"] = requestId, ["upeEnabled"] = upeEnabled });
        }

        public async Task getExpenseinvoiceAsync(string invoiceNo, string mailId, string ouid, string connectionString, string apiurl, string langid, string role, string mailSubject,
            string accessToken, string filePath, string originator, string apiAccessToken, string baseAddress, string usageid, string costcenter, string analysiscode, string subanalysiscode)
        {
            JToken data = await GetApiDataAsync(baseAddress, "coreapiops/v1/expense_invoice/" + invoiceNo, apiAccessToken, ouid, langid, role);
            // The template placeholders are camel-cased ({{usageId}}, {{costCenter}},
            // {{analysisCode}}, {{subAnalysisCode}}) and differ from the parameter names.
            await SendCardAsync("expenseinvoice", mailId, mailSubject, accessToken, filePath, originator, apiurl, ouid + "~" + langid + "~" + role, data,
                new Dictionary<string, string>
                {
                    ["invoiceNo"] = invoiceNo, ["usageId"] = usageid, ["costCenter"] = costcenter, ["analysisCode"] = analysiscode, ["subAnalysisCode"] = subanalysiscode
                });
        }

        public async Task getorderbasedinvoiceAsync(string invoiceNo, string mailId, string ouid, string connectionString, string apiurl, string langid, string role, string mailSubject,
            string accessToken, string filePath, string originator, string apiAccessToken, string baseAddress)
        {
            JToken data = await GetApiDataAsync(baseAddress, "coreapiops/v1/order_invoice/" + invoiceNo, apiAccessToken, ouid, langid, role);
            await SendCardAsync("orderinvoice", mailId, mailSubject, accessToken, filePath, originator, apiurl, ouid + "~" + langid + "~" + role, data,
                new Dictionary<string, string> { ["invoiceNo"] = invoiceNo });
        }

        /// <summary>
        /// Sends the material request creation card with no back-end data and no values of its own,
        /// so only originator, actionUrl and messageId are filled.
        /// </summary>
        public async Task getMrcreationcardAsyc(string mailId, string ouid, string connectionString, string apiurl, string langid, string role, string mailSubject,
            string accessToken, string filePath, string originator, string apiAccessToken, string baseAddress)
        {
            await SendCardAsync("mrcreate", mailId, mailSubject, accessToken, filePath, originator, apiurl, ouid + "~" + langid + "~" + role, null,
                new Dictionary<string, string>());
        }

        public async Task getPartRequest(string mailId, string ouid, string connectionString, string apiurl, string langid, string role, string mailSubject,
            string accessToken, string filePath, string originator, string apiAccessToken, string baseAddress, string mrGuid, string matReqNo)
        {
            // Fetches the material request matReqNo; mrGuid only goes into the card's values.
            JToken data = await GetApiDataAsync(baseAddress, "coreapiops/v1/materialrequest/" + matReqNo, apiAccessToken, ouid, langid, role);
            await SendCardAsync("partrequest", mailId, mailSubject, accessToken, filePath, originator, apiurl, ouid + "~" + langid + "~" + role, data,
                new Dictionary<string, string> { ["mrGuid"] = mrGuid, ["matReqNo"] = matReqNo });
        }

        /// <summary>
        /// Tells the sender that the subject could not be served (cardName is "" when the subject is unknown)
        /// and which subjects are.
        /// </summary>
        public async Task GetHelpfromAssitantAsync(string mailId, string mailSubject, string accessToken, string connectionString, string filePath, string originator, string cardName)
        {
            // Select's JSON is parsed back to read the mail_subject column. The subjects go into
            // the card joined as "a, b, c", and none are listed when the table is empty.
            var subjects = JArray.Parse(Select(connectionString, "SELECT mail_subject FROM adaptive_card_subject")).Select(row => (string)row["mail_subject"]);
            // These methods receive no ouid, langid or role, so the messageId is empty and the
            // action URL comes from the RVW settings.
            await SendCardAsync("help", mailId, mailSubject, accessToken, filePath, originator, _rvwSettings.apiurl, "", null,
                new Dictionary<string, string> { ["subject"] = mailSubject, ["cardName"] = cardName, ["subjects"] = string.Join(", ", subjects) });
        }

        /// <summary>
        /// Tells the sender that no login user is mapped to the sender's mail id for cardName.
        /// </summary>
        public async Task GetErrorAsync(string mailId, string mailSubject, string accessToken, string connectionString, string filePath, string originator, string cardName)
        {
            await SendCardAsync("error", mailId, mailSubject, accessToken, filePath, originator, _rvwSettings.apiurl, "", null,
                new Dictionary<string, string> { ["subject"] = mailSubject, ["cardName"] = cardName });
        }

        /// <summary>
        /// Runs query with its named parameters and returns all rows as a JSON array of objects
        /// keyed by column name; an empty result gives "[]". A null value is sent as DBNull,
        /// because a parameter left with a null value counts as not supplied and the command would
        /// fail.
        /// </summary>
        private static string Select(string connectionString, string query, params (string Name, object Value)[] parameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand(query, conn))
            {
                foreach (var (name, value) in parameters)
                {
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
                DataTable table = new DataTable();
                // Fill opens the closed connection itself and closes it again, which is why the
                // connection is never opened here.
                new SqlDataAdapter(command).Fill(table);
                return JsonConvert.SerializeObject(table);
            }
        }

        /// <summary>
        /// GETs an endpoint of the back end with the RVW token and the context headers that the action receiver sends too.
        /// </summary>
        private static async Task<JToken> GetApiDataAsync(string baseAddress, string endpoint, string apiAccessToken, string ouid, string langid, string role)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, baseAddress + endpoint))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiAccessToken);
                request.Headers.Add("context-ou-id", ouid);
                request.Headers.Add("context-lang-id", langid);
                request.Headers.Add("context-role-name", role);
                using (HttpResponseMessage response = await _httpClient.SendAsync(request))
                {
                    // A non-success status throws HttpRequestException, which leaves the card
                    // method before any mail is sent.
                    response.EnsureSuccessStatusCode();
                    // The body may be an object or an array; SendCardAsync turns both into facts.
                    return JToken.Parse(await response.Content.ReadAsStringAsync());
                }
            }
        }

        /// <summary>
        /// Fills Cards/{card}.json (each given {{name}}, and a FactSet of the back end's data for "{{facts}}")
        /// and mails it to mailId as an actionable message through Microsoft Graph.
        /// </summary>
        private async Task SendCardAsync(string card, string mailId, string mailSubject, string accessToken, string filePath, string originator, string apiurl, string messageId,
            JToken data, Dictionary<string, string> values)
        {
            // Turns data into objects: null gives none, an array gives its object elements, and
            // any other token is cast to a single object, which throws if it is not one.
            IEnumerable<JObject> objects = data == null ? new JObject[0] : data is JArray ? data.Children<JObject>() : new[] { (JObject)data };
            // Each property becomes one fact. A scalar shows its plain value, with JSON null shown
            // as "", and a nested object or array shows its compact JSON. For example,
            // {"invoiceNo":"OI-701","lines":[1,2]} gives the facts invoiceNo = OI-701 and lines =
            // [1,2]. The properties of several array elements follow one another in order.
            var facts = new JArray(objects.SelectMany(o => o.Properties()).Select(p =>
                new JObject { ["title"] = p.Name, ["value"] = p.Value is JValue value ? Convert.ToString(value.Value) : p.Value.ToString(Formatting.None) }));

            // These three keys are written into the caller's dictionary and overwrite any entries
            // of the same name.
            values["originator"] = originator;
            values["actionUrl"] = apiurl;
            values["messageId"] = messageId;
            // The template holds "{{facts}}" as a quoted JSON string; replacing it together with
            // its quotes puts a real JSON array in its place.
            string json = File.ReadAllText(Path.Combine(filePath, card + ".json")).Replace("\"{{facts}}\"", facts.ToString(Formatting.None));
            foreach (var item in values)
            {
                // JsonConvert.ToString quotes and escapes the value. Cutting off the outer quotes
                // leaves text that fits inside a JSON string in the template, so a"b becomes a\"b.
                // A null value becomes empty.
                string escaped = JsonConvert.ToString(item.Value ?? "");
                json = json.Replace("{{" + item.Key + "}}", escaped.Substring(1, escaped.Length - 2));
            }

            // Builds the Graph sendMail body. The card JSON sits in a script tag of type
            // application/adaptivecard+json in the HTML head, and the mail is not saved to Sent
            // Items.
            var mail = new JObject
            {
                ["message"] = new JObject
                {
                    ["subject"] = mailSubject,
                    ["body"] = new JObject
                    {
                        ["contentType"] = "HTML",
                        ["content"] = "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"><script type=\"application/adaptivecard+json\">" + json + "</script></head><body></body></html>"
                    },
                    ["toRecipients"] = new JArray(new JObject { ["emailAddress"] = new JObject { ["address"] = mailId } })
                },
                ["saveToSentItems"] = false
            };
            // The mail goes out from the mailbox of oamConnector.userName, and accessToken must be
            // accepted by the service at graphUrl.
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, oamConnector.graphUrl + "/users/" + oamConnector.userName + "/sendMail"))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                request.Content = new StringContent(mail.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await _httpClient.SendAsync(request))
                {
                    // A failure status throws to the caller; nothing is read from a successful
                    // answer.
                    response.EnsureSuccessStatusCode();
                }
            }
        }
    }
}
