/*
 * Reads lead records from a remote JSON API and turns them into rows for the datasource framework.
 * InitializeDatasource parses the JSON settings and builds the request URL and the popup base URL.
 * GetTotal then picks a request id and counts all leads. Each AddDatasourceRows call fetches the
 * full lead list again, skips the leads already consumed, and converts each one through
 * ContactRecords into a five-column row. The column order must match the five fields declared in
 * CreateDatasourceFields.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;

namespace PelsaRio
{
    /// <summary>
    /// Defines the settings class of the datasource.
    /// </summary>
    public class TSharpspringDatasourceSettings
    {
        public string accountID { get; set; }
        public string secretKey { get; set; }
        /// <summary>
        /// Base address for the per-lead popup links; InitializeDatasource requires it to be
        /// non-null and non-empty.
        /// </summary>
        public string url { get; set; }
        /// <summary>
        /// Optional endpoint override. It must end in "?" or "&amp;", because the account query
        /// parameters are appended to it directly.
        /// </summary>
        public string apiUrl { get; set; }
    }

    /// <summary>
    /// Defines a Datasource which implements the base datasource from the Datasource Framework.
    /// </summary>
    public class TDatasourceSharpspring : TDatasourceBase
    {
        /// <summary>
        /// Default endpoint, used when apiUrl is null; its trailing "?" lets the credentials be
        /// appended as the query string.
        /// </summary>
        private const string API_URL = "https://api.sharpspring.com/pubapi/v1.2/?";
        string ApiUrl = "";
        string DatabaseUrl = "";
        /// <summary>
        /// Placeholder request id that GetTotal replaces with a random value; the row requests
        /// reuse whatever value it last set.
        /// </summary>
        int sessionId = 123;

        #region Datasource methods

        int countTotal;
        TSharpspringDatasourceSettings mSettings;
        
        /// <summary>
        /// Fills a list with the datasource data altogether with indexes of the first requested element and the total element count.
        /// </summary>
        /// <param name="aIndex">Index of the first requested element.</param>
        /// <param name="aRequestSize">Size of the request.</param>
        /// <param name="aTotal">Total element count.</param>
        /// <param name="aList">List to fill datasource data in.</param>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal,
            List<string[]> aList)
        {
            return AddDatasourceRowsContacts(ref aIndex, aRequestSize, aTotal, aList);
        }

        protected bool AddDatasourceRowsContacts(ref int aIndex, int aRequestSize, int? aTotal,
           List<string[]> aList)
        {
            try
            {
                // If aTotal is null, the lifted comparison is false, so the request still goes
                // out. If aTotal is 50 and aIndex has reached 50, the method returns false to
                // signal that no rows remain.
                if (aIndex >= aTotal)
                {
                    return false;
                }

                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ApiUrl);
                    request.ContentType = "application/json";
                    request.Method = "POST";

                    // building the getLeads request body
                    string sharpspring_model = @"{""method"":""getLeads"",""id"":" + sessionId + @",""params"":{""where"":null,""fields"":[""id"",""companyName"",""firstName"",""lastName"",""phoneNumber"",""officePhoneNumber"",""phoneNumberExtension"",""mobilePhoneNumber""]}}";
                    using (Stream stream = request.GetRequestStream())
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        writer.Write(sharpspring_model);
                    }

                    // receive JSON response
                    var response = (HttpWebResponse)request.GetResponse();
                    var streamReader = new StreamReader(response.GetResponseStream());
                    string result = streamReader.ReadToEnd();
                    var jsonResult = JObject.Parse(result);

                    // The whole result array is re-downloaded on every call and paging is done
                    // here, so aIndex acts as an offset into that array. A response without
                    // result.lead makes this line throw, and the inner catch then marks the
                    // datasource as failed.
                    foreach (JObject record in ((JArray)jsonResult["result"]["lead"]).Skip(aIndex))
                    {
                        // get data from record
                        string id = (string)record["id"];
                        string companyName = (string)record["companyName"];
                        string firstName = (string)record["firstName"];
                        string lastName = (string)record["lastName"];
                        string phone = (string)record["phoneNumber"];
                        string officePhone = (string)record["officePhoneNumber"];
                        string mobilePhone = (string)record["mobilePhoneNumber"];
                       
                        string[] contactsDetails = ContactRecords(id, companyName, firstName, lastName, phone, officePhone, mobilePhone);
                        countTotal++;
                        // aIndex advances for every lead, including ones ContactRecords rejects,
                        // so rejected leads are never revisited but also do not count toward
                        // aRequestSize.
                        aIndex++;

                        if (contactsDetails != null)
                        {
                            aList.Add(contactsDetails);
                            // The check uses the list's total count, so rows already present
                            // before the call also count toward the limit.
                            if (aList.Count >= aRequestSize)
                            {
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.DSLL_ERROR, string.Format("Exception while getting records: {0}", ex.Message));
                    FireLogEvent(TDatasourceLogLevelEnum.DSLL_ERROR, string.Format("Stacktrace: {0}", ex.StackTrace));
                    Failed = true;
                    return false;
                }

                // True is also returned when the loop runs out of leads before filling the
                // request; the next call then hits the aIndex >= aTotal check.
                return true;
            }
            catch (Exception e)
            {
                // Exceptions from the inner block are handled there, so this handler only sees
                // failures outside the request and is logged at detail level rather than as an
                // error.
                FireLogEvent(TDatasourceLogLevelEnum.DSLL_DETAIL, "Exception in AddDatasourceRowsContacts: e=" + e.Message);
                Failed = true;
                return false;
            }

        }

        #region formating data from the response
        
        // Response data formatting method according to fields
        protected string[] ContactRecords(string aId, string aCompanyname, string aFirstname, string aLastname, string aPhone, string aOfficephone, string aMobilephone)
        {
            try
            {
                // A lead is dropped (null result) when it has no id or none of the three phone
                // numbers; the caller skips null rows.
                if(aId==null || (aPhone == null && aMobilephone == null && aOfficephone == null))
                {
                    return null;
                }

                // Slot layout: 0 display name, 1 main phone, 2 mobile, 3 office phone, 4 popup
                // URI. This matches the field order declared in CreateDatasourceFields.
                string[] contactsDetails = new string[5];

                string sLastName = aLastname ?? "";
                string sFirstName = aFirstname ?? "";
                // The display name is "First Last" when both parts are present. For example, "Ana"
                // and "Ruiz" give "Ana Ruiz", first name only gives "Ana", and neither gives an
                // empty string.
                if (sLastName!="")
                {
                    string sDisplayName = sLastName;
                    if (sFirstName != "")
                    {
                        sDisplayName = sFirstName + " " + sDisplayName;
                    }
                    contactsDetails[0] = sDisplayName;
                }
                else if (sFirstName != "")
                {
                    contactsDetails[0] = sFirstName;
                }
                else
                {
                    contactsDetails[0] = "";
                }

                // Missing numbers become empty strings so that each slot holds a string.
                if (aPhone == null)
                {
                    contactsDetails[1] = "";
                }
                else
                {
                    contactsDetails[1] = aPhone;
                }

                if(aMobilephone == null)
                {
                    contactsDetails[2] = "";
                }
                else
                {
                    contactsDetails[2] = aMobilephone;
                }

                if (aOfficephone == null)
                {
                    contactsDetails[3] = "";
                }
                else
                {
                    contactsDetails[3] = aOfficephone;
                }
                
                // DatabaseUrl already ends in "/", so a base of "crm/" and id 42 give
                // "crm/lead/42".
                contactsDetails[4] = DatabaseUrl + "lead/" + aId;

                return contactsDetails;
            }
            catch (Exception ex)
            {
                FireLogEvent(TDatasourceLogLevelEnum.DSLL_DETAIL, ex.Message);

                return null;
            }
        }
        #endregion
        /// <summary>
        /// Create the datasource fields and add them to the datasource.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            // The order of these calls defines the column positions filled by ContactRecords.
            this.AddDatasourceField(new TDatasourceField { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.DSFT_STRING });
            this.AddDatasourceField(new TDatasourceField { Identifier = "Main PhoneNumber", FieldLabel = "Main PhoneNumber", FieldType = TDatasourceFieldTypeEnum.DSFT_PHONENUMBER });
            this.AddDatasourceField(new TDatasourceField { Identifier = "Mobile PhoneNumber", FieldLabel = "Mobile PhoneNumber", FieldType = TDatasourceFieldTypeEnum.DSFT_PHONENUMBER });
            // This fourth field receives the lead's officePhoneNumber from slot 3.
            this.AddDatasourceField(new TDatasourceField { Identifier = "Home PhoneNumber", FieldLabel = "Home PhoneNumber", FieldType = TDatasourceFieldTypeEnum.DSFT_PHONENUMBER });
            this.AddDatasourceField(new TDatasourceField { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.DSFT_POPUP });
        }

        /// <summary>
        /// Initializes the datasource.
        /// </summary>
        /// <param name="aJsonDatasourceSettings">The datasource settings as JSON string.</param>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // The base initialization runs first, then the provider-specific settings are read
            // from the same JSON.
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            this.mSettings = JsonConvert.DeserializeObject<TSharpspringDatasourceSettings>(aJsonDatasourceSettings);
            // Only a JSON null yields a null object; missing properties deserialize as null
            // strings instead.
            if (this.mSettings == null)
            {
                throw new ArgumentException("Invalid Sharpspring settings.");
            }

            // The account id and secret key are concatenated as given, with no URL encoding.
            ApiUrl = (this.mSettings.apiUrl ?? API_URL) + "accountID=" + this.mSettings.accountID + "&secretKey=" + this.mSettings.secretKey;
           
            // The last character is inspected, so an empty url makes Substring(-1) throw and a
            // null url throws before that. A url without a trailing slash gets one appended, so
            // "crm" becomes "crm/".
            if(this.mSettings.url.Substring(this.mSettings.url.Length - 1) == "/")
            {
                DatabaseUrl = this.mSettings.url;
            }
            else
            {
                DatabaseUrl = this.mSettings.url + "/";
            }
        }

        protected override int? GetTotal()
        {
            Random random = new Random();
            // Next(10000, 99999) has an exclusive upper bound, giving an id from 10000 to 99998.
            // The id is stored so the following row requests send the same value.
            sessionId = random.Next(10000, 99999);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ApiUrl);
            request.ContentType = "application/json";
            request.Method = "POST";

            // building the getLeads request body
            string sharpspring_model = @"{""method"":""getLeads"",""id"":" + sessionId + @",""params"":{""where"":null,""fields"":""id""}}";
            using (Stream stream = request.GetRequestStream())
            using (StreamWriter writer = new StreamWriter(stream))
            {
                writer.Write(sharpspring_model);
            }

            // receive JSON response
            var response = (HttpWebResponse)request.GetResponse();
            var streamReader = new StreamReader(response.GetResponseStream());
            string result = streamReader.ReadToEnd();
            var jsonResult = JObject.Parse(result);

            // The total is the length of the returned lead array. Errors in the request or parsing
            // are not caught here and propagate to the caller.
            JArray results = (JArray)jsonResult["result"]["lead"];

            return results.Count;
        }
        #endregion
    }
}
