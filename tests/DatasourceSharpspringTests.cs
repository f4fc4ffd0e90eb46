using BravaLor.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaRio;
using SharpspringApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PelsaRio.Tests
{
    public class TDatasourceSharpspringTests
    {
        // Imports through the plug-in as the example does, from the SharpSpring API stand-in serving aLeads on a free port.
        static List<string[]> Import(TDatasourceSharpspring aDatasource, string aLeads, int aRequestSize = 1000, string aUrl = "https://app.test/")
        {
            // Binding to port 0 lets the operating system pick a free port; the probe is stopped
            // right after its port is read so that HttpListener can bind to that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/pubapi/v1.2/";
            probe.Stop();
            HttpListener listener = TSharpspringApi.Start(prefix, JArray.Parse(aLeads));
            try
            {
                TSharpspringDatasourceSettings settings = new TSharpspringDatasourceSettings { accountID = "1", secretKey = "k", url = aUrl, apiUrl = prefix + "?" };
                return aDatasource.Import(JsonConvert.SerializeObject(settings), aRequestSize);
            }
            finally
            {
                listener.Close();
            }
        }

        // Records the size of each page the host asks for.
        class TPageRecordingDatasource : TDatasourceSharpspring
        {
            /// <summary>
            /// One entry per call; the host gives each page a fresh list, so each entry is the row
            /// count of one page.
            /// </summary>
            public List<int> PageSizes = new List<int>();

            protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
            {
                bool ret = base.AddDatasourceRows(ref aIndex, aRequestSize, aTotal, aList);
                PageSizes.Add(aList.Count);
                return ret;
            }
        }

        [Fact]
        public void ImportRefusesEmptySettings()
        {
            // Empty settings are rejected with this exact message before any request is made.
            ArgumentException ex = Assert.Throws<ArgumentException>(() => new TDatasourceSharpspring().Import("", 1000));
            Assert.Equal("Invalid Sharpspring settings.", ex.Message);
        }

        [Fact]
        public void ImportTurnsLeadsIntoRows()
        {
            TDatasourceSharpspring datasource = new TDatasourceSharpspring();
            List<string[]> rows = Import(datasource, "[{id:'7',companyName:'Acme',firstName:'Anna',lastName:'Berger',phoneNumber:'111',officePhoneNumber:'333',mobilePhoneNumber:'222'}]");

            // Rows are positional, so each row's cells follow this field order.
            Assert.Equal(new[] { "DisplayName DSFT_STRING", "Main PhoneNumber DSFT_PHONENUMBER", "Mobile PhoneNumber DSFT_PHONENUMBER", "Home PhoneNumber DSFT_PHONENUMBER", "PopUpUri DSFT_POPUP" },
                datasource.Fields.Select(aField => aField.FieldLabel + " " + aField.FieldType));
            Assert.Single(rows);
            // For lead 7, first and last name join into the display name, officePhoneNumber goes
            // to Home PhoneNumber, PopUpUri is url plus "lead/7", and companyName appears in no
            // column.
            Assert.Equal(new[] { "DisplayName=Anna Berger", "Main PhoneNumber=111", "Mobile PhoneNumber=222", "Home PhoneNumber=333", "PopUpUri=https://app.test/lead/7" },
                datasource.Fields.Select((aField, aIndex) => aField.FieldLabel + "=" + rows[0][aIndex]));
            Assert.False(datasource.Failed);
        }

        [Theory]
        [InlineData("https://app.test")]
        [InlineData("https://app.test/")]
        public void ContactRecordsRules(string aUrl)
        {
            // Both url forms must yield a single slash before "lead/".
            List<string[]> rows = Import(new TDatasourceSharpspring(), @"[
                {id:'1',firstName:'Anna',lastName:'Berger',phoneNumber:'1'},
                {id:'2',lastName:'Okafor',mobilePhoneNumber:'2'},
                {id:'3',firstName:'Luca',officePhoneNumber:'3'},
                {id:'4',phoneNumber:'4'},
                {id:'5',firstName:'Mia',lastName:'Lind'},
                {firstName:'Nobody',phoneNumber:'6'}]", 1000, aUrl);

            // A lead with one name uses that name alone, and one with no name gets an empty
            // display name. Lead 5 has no phone number and the last lead has no id, and neither
            // becomes a row.
            Assert.Equal(new[]
            {
                new[] { "Anna Berger", "1", "", "", "https://app.test/lead/1" },
                new[] { "Okafor", "", "2", "", "https://app.test/lead/2" },
                new[] { "Luca", "", "", "3", "https://app.test/lead/3" },
                new[] { "", "4", "", "", "https://app.test/lead/4" },
            }, rows);
        }

        [Fact]
        public void PagesOfRequestSizeHoldEachRowOnceAndEmptyAccountGivesNone()
        {
            TPageRecordingDatasource paged = new TPageRecordingDatasource();
            // Request size 2 with four leads: lead 2 has no phone number, so it is dropped.
            List<string[]> rows = Import(paged, "[{id:'1',phoneNumber:'1'},{id:'2'},{id:'3',phoneNumber:'3'},{id:'4',phoneNumber:'4'}]", 2);
            Assert.Equal(new[] { "1", "3", "4" }, rows.Select(aRow => aRow[1]));
            // The first page fills with leads 1 and 3. The second holds only lead 4, and since 1
            // is less than 2, the host stops asking.
            Assert.Equal(new[] { 2, 1 }, paged.PageSizes);

            TDatasourceSharpspring datasource = new TDatasourceSharpspring();
            Assert.Empty(Import(datasource, "[]"));
            Assert.False(datasource.Failed);
        }

        [Fact]
        public void LeadFieldHoldingAnObjectFailsTheImport()
        {
            TDatasourceSharpspring datasource = new TDatasourceSharpspring();
            List<string> errors = new List<string>();
            datasource.LogEvent += (aLevel, aMessage) =>
            {
                if (aLevel == TDatasourceLogLevelEnum.DSLL_ERROR)
                {
                    errors.Add(aMessage);
                }
            };

            // One object-valued field fails the whole import, so even lead 1's valid phone number
            // gives no row.
            Assert.Empty(Import(datasource, "[{id:'1',firstName:{first:'Anna'},phoneNumber:'1'}]"));
            Assert.True(datasource.Failed);
            Assert.StartsWith("Exception while getting records: ", errors[0]);
        }
    }
}
