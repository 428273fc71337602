/*
 * Builds the two extensible storage schemas that RevitSettingsStorage uses to keep settings in the
 * document, or finds them if this session has already built them. The first holds the shader
 * settings, the counts, and strings for views, clips, clip groups and cloud settings. The second
 * holds a single Guid that tags the storage element. Each GetSchema checks Schema.Lookup first, so
 * the fields are defined only once.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace SelraLin
{
    /// <summary>
    /// The document settings RevitSettingsStorage writes and reads; the shader lengths are stored
    /// as lengths, so they are written and read with a unit.
    /// </summary>
    class RevitSettingsSchema
    {
        /// <summary>
        /// Entities stored in a document are bound to this id, and reading them back looks the
        /// schema up by it.
        /// </summary>
        private static readonly Guid schemaId = new Guid("{6F1B7C52-0F4A-4C0E-9C1D-2B8E5D7A3F10}");

        public static Schema GetSchema()
        {
            Schema schema = Schema.Lookup(schemaId);
            if (schema != null)
            {
                return schema;
            }
            SchemaBuilder sb = new SchemaBuilder(schemaId);
            sb.SetSchemaName("DaltarelSettings");
            sb.AddSimpleField("ShaderEnabled", typeof(bool));
            foreach (string name in new string[] { "ShaderCenter", "ShaderDirection" })
            {
                // A length spec means a unit must be given each time these fields are set or read.
                sb.AddSimpleField(name, typeof(XYZ)).SetSpec(SpecTypeId.Length);
            }
            foreach (string name in new string[] { "ShaderBlend", "ShaderDistance", "ShaderOffset" })
            {
                sb.AddSimpleField(name, typeof(double)).SetSpec(SpecTypeId.Length);
            }
            sb.AddSimpleField("ShaderRepeat", typeof(int));
            sb.AddSimpleField("ShaderHue", typeof(int));
            foreach (string c in new string[] { "C1", "C2", "C3" })
            {
                foreach (string channel in new string[] { "R", "G", "B", "A" })
                {
                    // Twelve byte fields, one per colour and channel, e.g. ShaderC2G.
                    sb.AddSimpleField("Shader" + c + channel, typeof(byte));
                }
            }
            foreach (string name in new string[] { "ViewCount", "ClipCount", "ClipGroupCount", "PointCloudCount" })
            {
                sb.AddSimpleField(name, typeof(int));
            }
            foreach (string name in new string[] { "Views", "Clips", "ClipGroups", "PointCloudSettings" })
            {
                sb.AddSimpleField(name, typeof(string));
            }
            // Finish registers the schema, so later Lookup calls with this id find it.
            return sb.Finish();
        }
    }

    /// <summary>
    /// Tags the DataStorage element that holds the settings.
    /// </summary>
    class DataStorageUniqueIdSchema
    {
        private static readonly Guid schemaId = new Guid("{3C2A9E61-7B5D-4F8E-A1C4-90D6E2B7F523}");

        public static Schema GetSchema()
        {
            Schema schema = Schema.Lookup(schemaId);
            if (schema != null)
            {
                return schema;
            }
            SchemaBuilder sb = new SchemaBuilder(schemaId);
            sb.SetSchemaName("DaltarelDataStorageId");
            sb.AddSimpleField("Id", typeof(Guid));
            return sb.Finish();
        }
    }
}
