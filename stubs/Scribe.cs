// Stand-in for the game's save system: Scribe writes values, defs, deep objects and lists to an
// XML file and reads them back by the same labels.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Verse
{
    public interface IExposable { void ExposeData(); }

    /// <summary>
    /// There is only this one loading pass; RimWorld's Scribe also runs cross-reference and
    /// post-load passes after LoadingVars.
    /// </summary>
    public enum LoadSaveMode { Inactive, Saving, LoadingVars }
    public enum LookMode { Value, Deep }

    public class ScribeSaver
    {
        private string path;
        public void InitSaving(string filePath, string rootName)
        {
            path = filePath;
            Scribe.doc = new XmlDocument();
            Scribe.current = (XmlElement)Scribe.doc.AppendChild(Scribe.doc.CreateElement(rootName));
            Scribe.mode = LoadSaveMode.Saving;
        }
        public void FinalizeSaving() { Scribe.doc.Save(path); Scribe.mode = LoadSaveMode.Inactive; }
    }

    public class ScribeLoader
    {
        public void InitLoading(string filePath)
        {
            Scribe.doc = new XmlDocument();
            Scribe.doc.Load(filePath);
            Scribe.current = Scribe.doc.DocumentElement;
            Scribe.mode = LoadSaveMode.LoadingVars;
        }
        public void FinalizeLoading() => Scribe.mode = LoadSaveMode.Inactive;
    }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        public static ScribeSaver saver = new ScribeSaver();
        public static ScribeLoader loader = new ScribeLoader();
        internal static XmlDocument doc;
        internal static XmlElement current;

        internal static XmlElement Write(string label, string text = null)
        {
            XmlElement e = doc.CreateElement(label);
            if (text != null) e.InnerText = text;
            current.AppendChild(e);
            return e;
        }

        internal static XmlElement Read(string label) => current[label];

        internal static void ExposeIn(XmlElement node, IExposable obj)
        {
            XmlElement parent = current;
            current = node;
            obj.ExposeData();
            current = parent;
        }

        internal static IExposable MakeDeep(XmlElement node, Type declared)
        {
            string cls = node.GetAttribute("Class");
            Type type = cls.Length > 0 ? GenTypes.GetTypeInAnyAssembly(cls) : declared;
            IExposable obj = (IExposable)Activator.CreateInstance(type, true);
            ExposeIn(node, obj);
            return obj;
        }

        internal static void WriteDeep(string label, IExposable obj)
        {
            XmlElement e = Write(label);
            e.SetAttribute("Class", obj.GetType().FullName);
            ExposeIn(e, obj);
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // A value is written even when it equals defaultValue; RimWorld's Scribe_Values
                // skips such values unless asked to force the save.
                if (value != null) Scribe.Write(label, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.Read(label);
                value = node == null ? defaultValue : (T)ParseHelper.FromString(node.InnerText, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null) Scribe.Write(label, value.defName);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = DefDatabase<T>.GetNamedSilentFail(Scribe.Read(label)?.InnerText);
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label) where T : IExposable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (target != null) Scribe.WriteDeep(label, target);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.Read(label);
                target = node == null ? default : (T)Scribe.MakeDeep(node, typeof(T));
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Value)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                XmlElement parent = Scribe.current;
                Scribe.current = Scribe.Write(label);
                foreach (T item in list)
                {
                    if (lookMode == LookMode.Deep) Scribe.WriteDeep("li", (IExposable)item);
                    else Scribe.Write("li", Convert.ToString(item, CultureInfo.InvariantCulture));
                }
                Scribe.current = parent;
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.Read(label);
                if (node == null) { list = null; return; }
                list = new List<T>();
                foreach (XmlElement li in node.ChildNodes)
                    list.Add(lookMode == LookMode.Deep ? (T)Scribe.MakeDeep(li, typeof(T)) : (T)ParseHelper.FromString(li.InnerText, typeof(T)));
            }
        }
    }
}
