/*
 * Stores per-prefix numbering settings for continuous text inside the drawing. Each prefix becomes
 * an Xrecord key under a "ContinuousText" dictionary in the named objects dictionary, holding a
 * version integer, the prefix string and the start number. SaveToDatabase creates the dictionary
 * and entry as needed and overwrites the data. LoadFromDatabase looks up the entry named by the
 * current TextPrefix, so the prefix must be set before loading. GetAvaiableTextPrefixes lists the
 * stored keys, and the two-argument constructor and the loader raise start numbers below 1 to 1.
 */
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Raldatia.AutoCAD.AreaAdjustment.Commands
{
    public class ContinuousTextPreferences
    {
        static string DICT_NAME = "ContinuousText";

        /// <summary>
        /// Written as the first integer of each record; the loader reads the rest only when that
        /// integer equals ENTRY_TYPE.
        /// </summary>
        static int VERSION_TYPE = 1;
        static int ENTRY_TYPE = 1;
        private string _textPrefix;

        public ContinuousTextPreferences()
        {
            this.TextPrefix = Resources.Prefix.ComboBoxDefaultPrefix;
            this.StartNumber = _default_start_number;
        }

        public ContinuousTextPreferences(string textPrefix, int startNumber)
        {
            this.TextPrefix = textPrefix;
            // Start numbers below 1 fall back to 1, e.g. 0 or -5 become 1.
            this.StartNumber = startNumber >= _default_start_number ? startNumber : _default_start_number;
        }

        private int _startNumber;
        private static int _default_start_number = 1;

        public void SaveToDatabase(Database db)
        {
            if (null == db)
            {
                throw new ArgumentNullException("db");
            }
            using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = db.TransactionManager.StartTransaction())
            {
                // The named objects dictionary is opened for read and upgraded only when a new
                // child must be added.
                var nod = (DBDictionary)transaction.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary dictionaryRoot = null;
                if (!nod.Contains(DICT_NAME))
                {
                    dictionaryRoot = new DBDictionary();
                    nod.UpgradeOpen();
                    nod.SetAt(DICT_NAME, dictionaryRoot);
                    transaction.AddNewlyCreatedDBObject(dictionaryRoot, true);
                }
                else
                {
                    dictionaryRoot = (DBDictionary)transaction.GetObject(nod.GetAt(DICT_NAME), OpenMode.ForRead);
                }

                Xrecord xr = null;
                // The prefix itself is the entry key, so saving under a new prefix adds a record
                // rather than replacing the old one.
                var entryName = this.TextPrefix;
                if (!dictionaryRoot.Contains(entryName))
                {
                    xr = new Xrecord();
                    dictionaryRoot.UpgradeOpen();
                    dictionaryRoot.SetAt(entryName, xr);
                    transaction.AddNewlyCreatedDBObject(xr, true);
                }
                else
                {
                    // Existing records are opened for write so their data can be replaced.
                    xr = (Xrecord)transaction.GetObject(dictionaryRoot.GetAt(entryName), OpenMode.ForWrite);
                }

                // Changes persist only through Commit; disposing the transaction without it
                // discards them.
                saveToXRecord(xr);
                transaction.Commit();
            }
        }

        private void saveToXRecord(Xrecord xr)
        {
            // Layout is integer version, string prefix, then integer start number; loadFromXRecord
            // reads the fields in that order.
            var data = new ResultBuffer();
            data.Add(new TypedValue((int)DxfCode.ExtendedDataInteger32, VERSION_TYPE));
            data.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, this.TextPrefix));
            data.Add(new TypedValue((int)DxfCode.ExtendedDataInteger32, this.StartNumber));
            xr.Data = data;
        }

        private void loadFromXRecord(Xrecord xr)
        {
            // An Xrecord without data leaves the current values as they are.
            ResultBuffer data = xr.Data;
            if (null == data)
            {
                return;
            }
            var enumerator = data.GetEnumerator();
            if (null == data)
            {
                return;
            }
            enumerator.MoveNext();
            var typedv = enumerator.Current;
            // Each field is checked against its expected type code and skipped if it does not
            // match, keeping the current value.
            if (typedv.TypeCode == (Int16)DxfCode.ExtendedDataInteger32)
            {
                if ((Int32)typedv.Value == ENTRY_TYPE)
                {
                    //skip the entry  type
                    enumerator.MoveNext();
                    typedv = enumerator.Current;
                    if (typedv.TypeCode == (Int16)DxfCode.ExtendedDataAsciiString)
                    {
                        this.TextPrefix = typedv.Value.ToString();
                    }
                    enumerator.MoveNext();
                    typedv = enumerator.Current;
                    if (typedv.TypeCode == (Int16)DxfCode.ExtendedDataInteger32)
                    {
                        int number = int.Parse(typedv.Value.ToString());
                        // Clamped to at least 1, as in the constructor.
                        this.StartNumber = number >= _default_start_number ? number : _default_start_number;
                    }
                }
            }
        }

        public bool LoadFromDatabase(Database db)
        {
            if (null == db)
            {
                throw new ArgumentNullException("db");
            }
            using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)transaction.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // False means nothing was stored for this prefix, and the current values are left
                // unchanged.
                if (!nod.Contains(DICT_NAME))
                {
                    return false;
                }
                DBDictionary dictionaryRoot = (DBDictionary)transaction.GetObject(nod.GetAt(DICT_NAME), OpenMode.ForRead);
                var entryName = this.TextPrefix;
                if (!dictionaryRoot.Contains(entryName))
                {
                    return false;
                }
                else
                {
                    Xrecord xr = (Xrecord)transaction.GetObject(dictionaryRoot.GetAt(entryName), OpenMode.ForRead);
                    loadFromXRecord(xr);
                }
                return true;
            }
        }

        public string TextPrefix
        {
            get { return _textPrefix; }
            set { _textPrefix = value; }
        }

        public int StartNumber
        {
            get { return _startNumber; }
            set { _startNumber = value; }
        }

        /// <summary>
        /// Returns the keys, which are the prefixes, of all saved records, or an empty list when
        /// the dictionary does not exist.
        /// </summary>
        public static IList<string> GetAvaiableTextPrefixes(Database db)
        {
            if (null == db)
            {
                throw new ArgumentNullException("db");
            }

            var entryNames = new List<string>();
            using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)transaction.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod.Contains(DICT_NAME))
                {
                    var dictionaryRoot = (DBDictionary)transaction.GetObject(nod.GetAt(DICT_NAME), OpenMode.ForRead);
                    foreach (DBDictionaryEntry entry in dictionaryRoot)
                    {
                        entryNames.Add(entry.Key);
                    }
                    transaction.Commit();
                }
            }
            return entryNames;
        }
    }
}
