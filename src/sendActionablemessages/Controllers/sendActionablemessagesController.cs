/*
 * Handles a POST that asks for an adaptive-card mail to be sent, and then records the outcome in
 * the adaptive_card_queue table. The request first passes a Basic-style check on the
 * Authorization1 header. The action then gets two access tokens, one for the RVW API and one for
 * mail. Next it checks the mail subject against the database and uses the card name stored for
 * that subject to pick a branch. Each branch does its own database lookups and calls one
 * additionalFunctions method to build and send a card, a help reply or an error reply. Failures
 * inside a branch only set errorMsg, which is written back to the queue row and returned with
 * status 200.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Dynamic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using sendActionablemessages.Controllers;
using sendActionablemessages.Model;
using sendActionablemessages.Utilities;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;

namespace sendActionablemessages.Controllers
{
    [Produces("application/json")]
    [Route("api/[controller]")]
    [ApiController]
    public class sendActionablemessagesController : ControllerBase
    {
        private HttpClient _httpClient;
        /// <summary>
        /// Together with oamConnector, header and additionalInfo, this field is set from the
        /// matching _appSettings section at the start of each Post call. The later steps read the
        /// fields rather than _appSettings, so those assignments must run first.
        /// </summary>
        private RVW _rvwSettings;
        private OAMConnector oamConnector;
        private header header;
        private additionalInfo additionalInfo;

        /// <summary>
        /// Bound from IOptions&lt;ConfigurationModel&gt; in the constructor. It supplies every
        /// setting the action uses: log path, connection string, API URLs, organisation unit id,
        /// language, role and the mail originator.
        /// </summary>
        private ConfigurationModel _appSettings { get; }
        public sendActionablemessagesController(IOptions<ConfigurationModel> config)
        {
                _appSettings = config.Value;
        }

        // POST: api/sendActionablemessages
        [HttpPost]
        public async Task<ActionResult<Response>> Post([FromBody] Request request)
        {   
            // These four assignments must come before the additionalFunctions object below is
            // built, because it takes oamConnector, _rvwSettings and additionalInfo as constructor
            // arguments.
            additionalInfo = _appSettings.AdditionalInfo;
            oamConnector = _appSettings.OamConnector;
            _rvwSettings = _appSettings.Rvw;
            header = _appSettings.Header;

            // A single helper instance serves the whole request. It writes log lines, runs every
            // database lookup and sends every mail, using the settings passed in here.
            additionalFunctions additionalFunctions = new additionalFunctions(oamConnector,_rvwSettings,additionalInfo);
            string[] authorization;
            try
            {   
                // The header value is split on single spaces. Any exception raised while reading
                // or splitting it, including one caused by a missing value, ends in the catch
                // below. The action then returns 403 and does not touch the queue table.
                authorization = Request.GetFirstHeaderValueOrDefault<string>("Authorization1").Split(" ");
            }
            catch (Exception e)
            {
                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath,"Access Token is not getting passed");
                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, JsonConvert.SerializeObject(e));
                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "----------------------------------------------------");
                // The request is refused with 403 Forbidden and the body text "Unauthorized". The
                // same response is used for every credential failure in this method.
                return StatusCode(Convert.ToInt32(HttpStatusCode.Forbidden),"Unauthorized");
            }

            // Only the header names are serialised here, not their values, so the log shows which
            // headers arrived without recording the credentials.
            additionalFunctions.CreateLogFiles(additionalInfo.logfilePath,"Token" + JsonConvert.SerializeObject(Request.Headers.Keys));

            // An empty errorMsg means no branch reported a problem. Each catch block below
            // overwrites it with the exception message plus a branch suffix. The final update uses
            // whatever text it holds.
            string errorMsg = "";
            string from_address = request.mailId;
            string MailSubject = request.mailSubject;
            // The guid from the body is the queue row key for the final UPDATE and also tags the
            // log lines.
            string RequestId = request.guid;
            // The word before the first space, such as a scheme name, is ignored and the second
            // element is taken. For example, "A B" splits into ["A","B"] and gives "B". A value
            // with no space splits into one element, so bearerToken is null.
            string bearerToken = authorization.Length > 1 ? authorization[1] : null;
            
            // This rejects a missing second part and also an empty one. For example, "A  B" with
            // two spaces splits into ["A","","B"], so authorization[1] is "" and the request gets
            // 403.
            if (bearerToken == null || string.IsNullOrEmpty(authorization[1]))
            {
                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "----------------------------------------------------");
                return StatusCode(Convert.ToInt32(HttpStatusCode.Forbidden),"Unauthorized");
            }
     
            // The token is read as Base64 text holding UTF-8 bytes. This call is outside any try,
            // so a value that is not valid Base64 throws out of the action before any queue
            // update.
            string decodeToken = Encoding.UTF8.GetString(Convert.FromBase64String(bearerToken));
            // The decoded text is expected in the form name:password. A value with no colon yields
            // a single element.
            string[] arrUserNameandPassword = decodeToken.Split(":");

            // The length test runs first and short-circuits, so element [1] is only read when it
            // exists. IsAuthorizedUser then decides whether the pair is accepted.
            if (arrUserNameandPassword.Length < 2 || !(additionalFunctions.IsAuthorizedUser(arrUserNameandPassword[0], arrUserNameandPassword[1])))
            {
                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "----------------------------------------------------");
                return StatusCode(Convert.ToInt32(HttpStatusCode.Forbidden),"Unauthorized");
            }

            additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Api Authorization completed");

            additionalFunctions.CreateLogFiles(additionalInfo.logfilePath,"Api Calling Initiated for the request Id " + RequestId);
            // This connection string is passed to every lookup below and is also used for the
            // closing queue update.
            string connectionString = _rvwSettings.connectionString;

            // Get RVW Access Token
            ApiAuthenticationUtility auth = new ApiAuthenticationUtility(_rvwSettings);
            // The RVW token is fetched before the mail token. The timesheet, expense,
            // order-invoice and material-request branches pass its access_token on to the card
            // builders.
            Modals.TokenData APIAccessToken;
            try
            {
                APIAccessToken = await auth.getToken();
            }
            catch (Exception e)
            {
                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Error in RVW Api  Access token generation");
                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, JsonConvert.SerializeObject(e));
                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "----------------------------------------------------");
                // A token failure returns 500 straight away. Like the 403 returns above, this
                // leaves the queue row for RequestId unchanged, because the UPDATE at the end is
                // never reached.
                return StatusCode(Convert.ToInt32(HttpStatusCode.InternalServerError),"Unable to Generate the Access token RVW API");
            }

            additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "RVW Api Access Token Generated");

            // Get Mail Access Token
            MailAuthenticationUtility authMail = new MailAuthenticationUtility(oamConnector);
            // This token's access_token is passed to every send call, including the help and error
            // replies. Every branch therefore depends on it.
            Modals.TokenData AccessToken;
            try
            {
                AccessToken = await authMail.getmailToken();
            }
            catch (Exception e)
            {
                // The configured grant type is included in the log so a failure can be matched to
                // the token flow that was used.
                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Error in MsGraph Access token generation in" + oamConnector.Grant_type + " flow.");
                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, JsonConvert.SerializeObject(e));
                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "----------------------------------------------------");
                return StatusCode(Convert.ToInt32(HttpStatusCode.InternalServerError),"Unable to Generate the Access token to send the mail");
            }
            additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "MsGraph Access Token Generated");

            // The subject as sent is kept for the help and error replies. The lowercased copy is
            // used for the database lookups and passed to the card builders.
            string MailOriginalSub = MailSubject;
            MailSubject = MailSubject.ToLower();

            // Mail subject authorization

            string MailsubjectAuth = additionalFunctions.GetMailsubjectAuth(MailSubject, connectionString);
            JArray MailsubjectAuthArr = JArray.Parse(MailsubjectAuth);
            MailsubjectAuth = MailsubjectAuthArr[0].ToString();
            JObject MailsubjectAuthObj = JObject.Parse(MailsubjectAuth);
            MailsubjectAuth = (string)MailsubjectAuthObj.SelectToken("Authorize");
            // The comparison is exact and case-sensitive. Only the text "true" passes. Any other
            // value, or a missing Authorize key (which casts to null), sends the request to the
            // assistant-help reply in the else branch at the bottom.
            if (MailsubjectAuth == "true")
            {
                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Mail  Subject Authentication Completed for the request id " + RequestId);

                // The card_name stored for the subject picks the branch below. It is lowercased so
                // the comparisons against the literal names do not depend on how the name is
                // stored.
                string mailCrdname = additionalFunctions.getCardname(MailSubject, connectionString);
                JArray mailCrdnameArr = JArray.Parse(mailCrdname);
                mailCrdname = mailCrdnameArr[0].ToString();
                JObject mailCrdnameObj = JObject.Parse(mailCrdname);
                mailCrdname = (string)mailCrdnameObj.SelectToken("card_name");
                mailCrdname = mailCrdname.ToLower();

                // This branch chains three lookups: the employee number from the sender's address,
                // the user name from that number, and then the component authorization for that
                // user and subject. If the employee number is null, nothing is sent and errorMsg
                // stays empty, so the row is later marked with the success text.
                if (mailCrdname == "time sheet")
                {

                    try
                    {
                        additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Timesheet Adaptive card initiated for the request id " + RequestId);

                        // Get Employee No
                        string Employee_No = additionalFunctions.GetEmployeeNo(from_address, header.ouid, connectionString);
                        JArray EmployeeArr = JArray.Parse(Employee_No);
                        Employee_No = EmployeeArr[0].ToString();
                        JObject EmployeeObj = JObject.Parse(Employee_No);
                        Employee_No = (string)EmployeeObj.SelectToken("EmployeeNo");

                        if (Employee_No != null)
                        {
                            // Get Username
                            string employee_Username = additionalFunctions.GetUserDetails(Employee_No, header.ouid, connectionString);
                            JArray employee_UserArr = JArray.Parse(employee_Username);
                            employee_Username = employee_UserArr[0].ToString();
                            JObject employee_UserObj = JObject.Parse(employee_Username);
                            // The field name here is userName, which differs from the EmployeeNo
                            // key used in the previous lookup. Each helper's JSON carries its own
                            // key.
                            employee_Username = (string)employee_UserObj.SelectToken("userName");

                            if (employee_Username != null)
                            {
                                // Component Assignment Authorization
                                string ComponentAuth = additionalFunctions.GetComponentAuth(MailSubject, employee_Username, header.ouid, connectionString);
                                JArray ComponentAuthArr = JArray.Parse(ComponentAuth);
                                ComponentAuth = ComponentAuthArr[0].ToString();
                                JObject ComponentAuthObj = JObject.Parse(ComponentAuth);
                                ComponentAuth = (string)ComponentAuthObj.SelectToken("Authorize");

                                // The same exact "true" check as the subject authorization
                                // applies: anything else sends the help reply, with the card name
                                // included.
                                if (ComponentAuth == "true")
                                {
                                    // This call receives both tokens: the mail token for sending
                                    // and the RVW token for the API. It is also the only call that
                                    // passes both the upeEnabled and apiEnabled flags.
                                    await additionalFunctions.GetTimesheetCardjsonAsync(Employee_No, from_address, header.ouid, connectionString, _rvwSettings.apiurl, header.langid, header.role, MailSubject, AccessToken.access_token, additionalInfo.filePath, oamConnector.OriginatorId, RequestId, additionalInfo.upeEnabled, additionalInfo.apiEnabled, APIAccessToken.access_token, _appSettings.Rvw.BaseAddress);
                                }
                                else
                                {
                                    await additionalFunctions.GetHelpfromAssitantAsync(from_address, MailOriginalSub, AccessToken.access_token, connectionString, additionalInfo.filePath, oamConnector.OriginatorId, mailCrdname);
                                }
                            }
                            else
                            {
                                // This path is reached when the employee number was found but no
                                // user name came back. In that case an error reply is sent instead
                                // of the card.
                                await additionalFunctions.GetErrorAsync(from_address, MailOriginalSub, AccessToken.access_token, connectionString, additionalInfo.filePath, oamConnector.OriginatorId, mailCrdname);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The exception is swallowed so that control still reaches the queue
                        // update. Its message is stored with a branch suffix, for example "boom
                        // Inside time booking".
                        errorMsg = e.Message + " Inside time booking";
                    }
                }
                else if (mailCrdname == "customer request")
                {
                    try
                    {
                        additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Customer Request Adaptive card initiated for the request id " + RequestId);

                        // Get Customer Id
                        string CustomerId = additionalFunctions.GetCustId(from_address, header.ouid, connectionString);
                        JArray customerArr = JArray.Parse(CustomerId);
                        CustomerId = customerArr[0].ToString();
                        JObject CustomerObj = JObject.Parse(CustomerId);
                        CustomerId = (string)CustomerObj.SelectToken("CustomerId");

                        if (CustomerId != null)
                        {
                            // Get Username
                            string Customer_Username = additionalFunctions.GetCustomerUserDetails(CustomerId, header.ouid, connectionString);
                            JArray customer_UserArr = JArray.Parse(Customer_Username);
                            Customer_Username = customer_UserArr[0].ToString();
                            JObject customer_UserObj = JObject.Parse(Customer_Username);
                            Customer_Username = (string)customer_UserObj.SelectToken("CustomerName");

                            if (Customer_Username != null)
                            {
                                // Component Assignment Authorization
                                string ComponentAuth = additionalFunctions.GetComponentAuth(MailSubject, Customer_Username, header.ouid, connectionString);
                                JArray ComponentAuthArr = JArray.Parse(ComponentAuth);
                                ComponentAuth = ComponentAuthArr[0].ToString();
                                JObject ComponentAuthObj = JObject.Parse(ComponentAuth);
                                ComponentAuth = (string)ComponentAuthObj.SelectToken("Authorize");

                                if (ComponentAuth == "true")
                                {
                                    // This builder gets only the mail token. Unlike the timesheet
                                    // card, it takes no RVW token, base address or request id.
                                    await additionalFunctions.GetCustomerReqjsonAsync(CustomerId, from_address, header.ouid, connectionString, _rvwSettings.apiurl, header.langid, header.role, MailSubject, AccessToken.access_token, additionalInfo.filePath, oamConnector.OriginatorId);
                                }
                                else
                                {
                                    await additionalFunctions.GetHelpfromAssitantAsync(from_address, MailOriginalSub, AccessToken.access_token, connectionString, additionalInfo.filePath, oamConnector.OriginatorId, mailCrdname);
                                }
                            }
                            else
                            {
                                await additionalFunctions.GetErrorAsync(from_address, MailOriginalSub, AccessToken.access_token, connectionString, additionalInfo.filePath, oamConnector.OriginatorId, mailCrdname);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        errorMsg = e.Message + " Inside request";
                    }
                }
                else if (mailCrdname == "create part")
                {
                    try
                    {
                        additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Create Part Adaptive card initiated for the request id " + RequestId);

                        // Part creation skips the employee and customer lookups. Authorization
                        // comes from one query keyed on the sender's address and the subject.
                        string partAuthDet = additionalFunctions.getPartAuthdetails(from_address, MailSubject, header.ouid, connectionString);
                        JArray partAuthDetArr = JArray.Parse(partAuthDet);
                        partAuthDet = partAuthDetArr[0].ToString();
                        JObject partAuthDetObj = JObject.Parse(partAuthDet);
                        partAuthDet = (string)partAuthDetObj.SelectToken("Authorize");
                        
                        if (partAuthDet == "true")
                        {

                            await additionalFunctions.getPartcreatejsonAsync(from_address, header.ouid, connectionString, _rvwSettings.apiurl, header.langid, header.role, MailSubject, AccessToken.access_token, additionalInfo.filePath, oamConnector.OriginatorId);
                        }
                        else
                        {
                            await additionalFunctions.GetHelpfromAssitantAsync(from_address, MailOriginalSub, AccessToken.access_token, connectionString, additionalInfo.filePath, oamConnector.OriginatorId, mailCrdname);
                        }
                    }
                    catch (Exception e)
                    {
                        errorMsg = e.Message + " Part Creation";
                    }
                }

                else if (mailCrdname == "apprejtimesheet")
                {
                    try
                    {
                        additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Timesheet Auth Adaptive card initiated for the request id " + RequestId);

                        // Get Employee No
                        string Employee_No = additionalFunctions.GetEmployeeNo(from_address, header.ouid, connectionString);
                        JArray EmployeeArr = JArray.Parse(Employee_No);
                        Employee_No = EmployeeArr[0].ToString();
                        JObject EmployeeObj = JObject.Parse(Employee_No);
                        Employee_No = (string)EmployeeObj.SelectToken("EmployeeNo");

                        if (Employee_No != null)
                        {
                            // Get Username
                            string employee_Username = additionalFunctions.GetUserDetails(Employee_No, header.ouid, connectionString);
                            JArray employee_UserArr = JArray.Parse(employee_Username);
                            employee_Username = employee_UserArr[0].ToString();
                            JObject employee_UserObj = JObject.Parse(employee_Username);
                            employee_Username = (string)employee_UserObj.SelectToken("userName");

                            if (employee_Username != null)
                            {
                                // Component Assignment Authorization
                                string ComponentAuth = additionalFunctions.GetComponentAuth(MailSubject, employee_Username, header.ouid, connectionString);
                                JArray ComponentAuthArr = JArray.Parse(ComponentAuth);
                                ComponentAuth = ComponentAuthArr[0].ToString();
                                JObject ComponentAuthObj = JObject.Parse(ComponentAuth);
                                ComponentAuth = (string)ComponentAuthObj.SelectToken("Authorize");

                                if (ComponentAuth == "true")
                                {
                                    await additionalFunctions.GetTimesheetAuthjsonAsync(Employee_No, from_address, header.ouid, connectionString, _rvwSettings.apiurl, header.langid, header.role, MailSubject, AccessToken.access_token, additionalInfo.filePath, oamConnector.OriginatorId, RequestId, additionalInfo.upeEnabled, APIAccessToken.access_token, _rvwSettings.BaseAddress);
                                }
                                else
                                {
                                    await additionalFunctions.GetHelpfromAssitantAsync(from_address, MailOriginalSub, AccessToken.access_token, connectionString, additionalInfo.filePath, oamConnector.OriginatorId, mailCrdname);
                                }
                            }
                            else
                            {
                                await additionalFunctions.GetErrorAsync(from_address, MailOriginalSub, AccessToken.access_token, connectionString, additionalInfo.filePath, oamConnector.OriginatorId, mailCrdname);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        errorMsg = e.Message + "Inside Timesheet authorization";
                    }
                }
                else if (mailCrdname == "expense invoice")
                {
                    try
                    {
                        // The invoice number must arrive in the request's additionalInfo. A null
                        // or empty value only sets errorMsg: no mail is sent, and the message is
                        // still written to the queue row.
                        if (request.additionalInfo == null || request.additionalInfo.ToString()=="")
                        {
                            errorMsg = "No invoice number given Inside expense invoice";
                        }
                        else
                        {
                            additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Expense Invoice Adaptive card initiated for the request id " + RequestId);
                            // additionalInfo must serialise to a JSON object. Otherwise
                            // JObject.Parse throws and the catch below records the error. A
                            // missing key, such as no costcenter, gives a null string that is
                            // passed on unchanged.
                            JObject invoiceNoObj = JObject.Parse(request.additionalInfo.ToString());
                            string invoiceNo = (string)invoiceNoObj.SelectToken("invoiceno");
                            string usageid = (string)invoiceNoObj.SelectToken("usageid");
                            string costcenter = (string)invoiceNoObj.SelectToken("costcenter");
                            string analysiscode = (string)invoiceNoObj.SelectToken("analysiscode");
                            string subanalysiscode = (string)invoiceNoObj.SelectToken("subanalysiscode");
                            additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Invoice No derived");

                            await additionalFunctions.getExpenseinvoiceAsync(invoiceNo, from_address, header.ouid, connectionString, _rvwSettings.apiurl, header.langid, header.role, MailSubject, AccessToken.access_token, additionalInfo.filePath, oamConnector.OriginatorId, APIAccessToken.access_token, _rvwSettings.BaseAddress, usageid, costcenter, analysiscode, subanalysiscode);
                        }
                    }
                    catch (Exception e)
                    {
                        errorMsg = e.Message + "Inside expense invoice";
                    }
                }
                else if (mailCrdname == "order based invoice")
                {
                    try
                    {
                        // This follows the expense-invoice rule, but only the invoiceno key is
                        // read from additionalInfo.
                        if (request.additionalInfo == null || request.additionalInfo.ToString()=="")
                        {
                            errorMsg = "No invoice number given Inside Order based invoice";
                        }
                        else
                        {
                            additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Order based  Invoice Adaptive card initiatedfor the request id " + RequestId);
                            JObject invoiceNoObj = JObject.Parse(request.additionalInfo.ToString());
                            string invoiceNo =(string) invoiceNoObj.SelectToken("invoiceno");

                            await additionalFunctions.getorderbasedinvoiceAsync(invoiceNo, from_address, header.ouid, connectionString, _rvwSettings.apiurl, header.langid, header.role, MailSubject, AccessToken.access_token, additionalInfo.filePath, oamConnector.OriginatorId, APIAccessToken.access_token, _rvwSettings.BaseAddress);
                        }
                    }
                    catch (Exception e)
                    {
                        // Unlike the other branches, this catch also logs the whole serialised
                        // exception before storing its message.
                        additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, JsonConvert.SerializeObject(e));
                        errorMsg = e.Message + "Inside Order based invoice";
                    }
                }

                else if (mailCrdname == "material request")
                {
                    try
                    {
                        additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Material request  Adaptive card initiated for the request id " + RequestId);

                        // The material-request check reuses the same authorization query as part
                        // creation, keyed on the sender's address and the subject.
                        string mrCreationauth =  additionalFunctions.getPartAuthdetails(from_address, MailSubject, header.ouid, connectionString);
                        JArray mrCreationauthArr = JArray.Parse(mrCreationauth);
                        mrCreationauth = mrCreationauthArr[0].ToString();
                        JObject mrCreationauthObj = JObject.Parse(mrCreationauth);
                        mrCreationauth = (string)mrCreationauthObj.SelectToken("Authorize");

                        if(mrCreationauth=="true")
                        {
                            // The presence of additionalInfo selects the step. Without it, the
                            // first material-request card is sent. With it, the guid and MatReq
                            // values drive the follow-up part-request card.
                            if (request.additionalInfo == null || request.additionalInfo.ToString()=="")
                            {

                                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "MR create First Adaptive card initiated");
                                await additionalFunctions.getMrcreationcardAsyc(from_address, header.ouid, connectionString, _rvwSettings.apiurl, header.langid, header.role, MailSubject, AccessToken.access_token, additionalInfo.filePath, oamConnector.OriginatorId, APIAccessToken.access_token, _rvwSettings.BaseAddress);
                            }
                            else
                            {
                                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "NRP Adaptive card initiated");
                                JObject invoiceNoObj = JObject.Parse(request.additionalInfo.ToString());
                                string mrGuid =(string) invoiceNoObj.SelectToken("guid");
                                string matRquestNo = (string)invoiceNoObj.SelectToken("MatReq");
                                await additionalFunctions.getPartRequest(from_address, header.ouid, connectionString, _rvwSettings.apiurl, header.langid, header.role, MailSubject, AccessToken.access_token, additionalInfo.filePath, oamConnector.OriginatorId, APIAccessToken.access_token, _rvwSettings.BaseAddress, mrGuid, matRquestNo);
                            }
                        }
                        else
                        {
                            await additionalFunctions.GetHelpfromAssitantAsync(from_address, MailOriginalSub, AccessToken.access_token, connectionString, additionalInfo.filePath, oamConnector.OriginatorId, mailCrdname);
                        }
                    }
                    catch (Exception e)
                    {
                        errorMsg = e.Message + " Inside MR creation";
                    }
                }
                else
                {
                    try
                    {
                        additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Help from Bot Mailid for the request id " + RequestId);

                        await additionalFunctions.GetHelpfromAssitantAsync(from_address, MailOriginalSub, AccessToken.access_token, connectionString, additionalInfo.filePath, oamConnector.OriginatorId, "");
                    }
                    catch (Exception e)
                    {
                        errorMsg = e.Message + " Inside help from Assistant ";
                    }
                }
            }
            else
            {
                
                // This handles a subject whose authorization did not return "true". The help reply
                // is sent with an empty card name.
                try
                {
                    await additionalFunctions.GetHelpfromAssitantAsync(from_address, MailOriginalSub, AccessToken.access_token, connectionString, additionalInfo.filePath, oamConnector.OriginatorId, "");
                }
                catch (Exception e)
                {
                    errorMsg = e.Message + " Inside help from Assistant ";
                }
            }

            // Update Database after Mail body sent
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // An empty errorMsg becomes the success text. For example, a branch that threw
                // "timeout" leaves "timeout Inside request" here, and that text is stored instead.
                if (errorMsg == "")
                {
                    errorMsg = "Mail has been sent successfuly";
                }

                conn.Open();
                // Status 'C' is set whatever happened, and the outcome is kept only in the message
                // column. Both values are passed as SQL parameters, not joined into the query
                // text.
                string UpdateQuery = "UPDATE adaptive_card_queue SET status = 'C', message = @message  WHERE request_id = @requestId";

                SqlCommand Update = new SqlCommand(UpdateQuery, conn);
                Update.Parameters.AddWithValue("@message", errorMsg);
                // A null RequestId is sent as DBNull. Under SQL Server's default ANSI_NULLS
                // setting, request_id = NULL matches no rows, so nothing is updated.
                Update.Parameters.AddWithValue("@requestId", (object)RequestId ?? DBNull.Value);
                Update.ExecuteNonQuery();

                additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Back Update completed for the request id " + RequestId);
            }

            additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "Api response ==> " + errorMsg);
            additionalFunctions.CreateLogFiles(additionalInfo.logfilePath, "----------------------------------------------------");

            // The action returns 200 even when a branch recorded an error. Callers have to read
            // the message text to tell whether the mail was sent.
            return StatusCode(Convert.ToInt32(HttpStatusCode.OK), errorMsg);
        }
    }
}
