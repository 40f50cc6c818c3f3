using System;
using System.Collections.Generic;
using System.Xml;

namespace Melretro.SQLsafe.Shared.Service.Management.Status
{
    public sealed partial class StatusWriter
    {
        /// <summary>
        /// The extended parameters of a status: one XML document with the root element "s" and
        /// one child element per file, archive or database.
        /// </summary>
        private partial class XmlText
        {
            /// <summary>
            /// Adds a backup file: its name, its stripe index and whether it is a mirror.
            /// </summary>
            public void AddNode(string filename, int index, bool isMirror)
            {
                writerM.WriteStartElement("f");
                writerM.WriteAttributeString("n", filename);
                writerM.WriteAttributeString("i", index.ToString());
                writerM.WriteAttributeString("m", isMirror ? "1" : "0");
                writerM.WriteEndElement();
            }

            /// <summary>
            /// Adds a database file: its filegroup, logical name and physical name.
            /// </summary>
            public void AddNode(string logicalFilegroup, string logicalFilename, string physicalFilename)
            {
                writerM.WriteStartElement("d");
                writerM.WriteAttributeString("g", logicalFilegroup);
                writerM.WriteAttributeString("l", logicalFilename);
                writerM.WriteAttributeString("p", physicalFilename);
                writerM.WriteEndElement();
            }

            /// <summary>
            /// Adds a deleted archive and the time it was deleted.
            /// </summary>
            public void AddNode(string archive, DateTime deletedTime)
            {
                writerM.WriteStartElement("a");
                writerM.WriteAttributeString("n", archive);
                writerM.WriteAttributeString("t", XmlConvert.ToString(deletedTime, XmlDateTimeSerializationMode.Unspecified));
                writerM.WriteEndElement();
            }

            /// <summary>
            /// Adds an instance and its databases.
            /// </summary>
            public void AddNode(string instance, List<string> databases)
            {
                writerM.WriteStartElement("i");
                writerM.WriteAttributeString("n", instance);
                foreach (string database in databases)
                {
                    writerM.WriteStartElement("db");
                    writerM.WriteAttributeString("n", database);
                    writerM.WriteEndElement();
                }
                writerM.WriteEndElement();
            }

            /// <summary>
            /// Closes the root element and writes the document out.
            /// </summary>
            public void EndDocument()
            {
                writerM.WriteEndElement();
                writerM.Close();
            }
        }
    }
}
