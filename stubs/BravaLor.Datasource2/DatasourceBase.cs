// Stand-in for the host's Datasource Framework, which loads datasource plug-ins and cannot be had here.
// It holds only what the plug-in uses, and Import does the host's part of one import, page by page.
using System;
using System.Collections.Generic;

namespace BravaLor.Datasource2
{
    public enum TDatasourceFieldTypeEnum
    {
        DSFT_STRING,
        DSFT_PHONENUMBER,
        DSFT_POPUP
    }

    public enum TDatasourceLogLevelEnum
    {
        DSLL_ERROR,
        DSLL_DETAIL
    }

    public class TDatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
    }

    public abstract class TDatasourceBase
    {
        public List<TDatasourceField> Fields { get; } = new List<TDatasourceField>();

        public bool Failed { get; protected set; }

        public event Action<TDatasourceLogLevelEnum, string> LogEvent;

        public List<string[]> Import(string aJsonDatasourceSettings, int aRequestSize)
        {
            List<string[]> list = new List<string[]>();
            int index = 0;
            InitializeDatasource(aJsonDatasourceSettings, true);
            CreateDatasourceFields();
            int? total = GetTotal();
            List<string[]> page = new List<string[]>();
            // asks for the next page once a page has been filled
            while (AddDatasourceRows(ref index, aRequestSize, total, page) && page.Count >= aRequestSize)
            {
                list.AddRange(page);
                page = new List<string[]>();
            }
            list.AddRange(page);
            return list;
        }

        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);

        protected abstract void CreateDatasourceFields();

        protected abstract int? GetTotal();

        protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            Failed = false;
        }

        protected void AddDatasourceField(TDatasourceField aField)
        {
            Fields.Add(aField);
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage)
        {
            LogEvent?.Invoke(aLevel, aMessage);
        }
    }
}
