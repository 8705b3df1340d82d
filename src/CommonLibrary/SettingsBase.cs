/*
 * Keeps settings objects in XML files. A subclass supplies the path through FileName, Save and
 * Serialize write its public properties with XmlSerializer, and Load reads the file back into the
 * same instance.
 */
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace CommonLibrary
{
    /// <summary>
    /// Objekt nastavení uložené jako XML soubor; odvozená třída určuje soubor.
    /// </summary>
    public abstract class SettingsBase
    {
        protected abstract string FileName { get; }

        /// <summary>
        /// Naplní objekt ze souboru; chybí-li soubor, zůstanou výchozí hodnoty.
        /// </summary>
        public virtual void Load()
        {
            if (!File.Exists(FileName))
                return;

            // Deserializing makes a fresh object of the runtime type, so a property that is
            // missing from the file ends up with its initializer default, not with the value this
            // instance held before.
            object stored;
            using (FileStream stream = File.OpenRead(FileName))
            {
                stored = new XmlSerializer(GetType()).Deserialize(stream);
            }
            // Copying onto this instead of replacing the object keeps references held by other
            // code valid. Properties that cannot be both read and written are skipped.
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.CanWrite)
                    property.SetValue(this, property.GetValue(stored));
            }
        }

        public void Save()
        {
            // The folder may not exist yet, and File.Create does not create it. An existing file
            // is overwritten as a whole.
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            using (FileStream stream = File.Create(FileName))
            {
                new XmlSerializer(GetType()).Serialize(stream, this);
            }
        }

        public string Serialize()
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(GetType()).Serialize(writer, this);
                return writer.ToString();
            }
        }
    }
}
