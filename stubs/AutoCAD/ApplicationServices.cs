// Stand-in for the host's (AutoCAD's) application and runtime API, written from the plug-in's
// callers: the active document, system variables, command attributes and the product language.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        public Document(Database database, TextReader input, TextWriter output)
        {
            Database = database;
            Editor = new Editor(this, input, output);
        }

        public Database Database { get; }

        public Editor Editor { get; }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public static class Application
    {
        internal static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "OSMODE", 0 },
            { "PLINETYPE", 2 },
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static object GetSystemVariable(string name)
        {
            return SystemVariables[name];
        }

        public static void SetSystemVariable(string name, object value)
        {
            // Every value is stored as an Int32 here, unlike AutoCAD, which keeps each system
            // variable in its own type.
            SystemVariables[name] = Convert.ToInt32(value);
        }
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        /// <summary>
        /// Group name and flags are dropped here, unlike AutoCAD's attribute, which keeps them as
        /// properties.
        /// </summary>
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(globalName)
        {
        }

        public string GlobalName { get; }
    }

    public class DynamicLinker
    {
        public int ProductLcid => CultureInfo.CurrentUICulture.LCID;
    }

    public static class SystemObjects
    {
        public static DynamicLinker DynamicLinker { get; } = new DynamicLinker();
    }
}
