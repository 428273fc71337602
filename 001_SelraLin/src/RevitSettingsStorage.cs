/*
 * Saves the plugin's plane shader, viewpoints, clips, clip groups and point cloud settings into a
 * Revit document's extensible storage, and loads them back into the plugin manager. WriteSettings
 * finds or creates a DataStorage element, tags it with a fixed Guid entity and stores one settings
 * entity on it. ReadSettings finds the settings entity and rebuilds plugin objects from it. Simple
 * values use typed schema fields. Lists are flattened into strings of tokens joined by a
 * separator, with a count field beside each string giving how many records to read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using AllaRo.api;
using View = AllaRo.api.View;

namespace SelraLin
{
    class RevitSettingsStorage
    {
        /// <summary>
        /// Value stored in the marker entity that WriteSettings uses to find its own DataStorage
        /// element again.
        /// </summary>
        private static readonly Guid settingDsId = new Guid("{EA9EA4C9-C3E4-407E-B804-D6B2195AD853}");
        /// <summary>
        /// Every name, ID and path is joined and split on this string, so the fixed token offsets
        /// used when reading hold only while no stored value contains it.
        /// </summary>
        private static readonly string seperator = @"**&&^^!!";
        /// <summary>
        /// Adds the document's stored settings to the plugin manager's lists without clearing them
        /// first, so calling it twice adds each viewpoint, clip, group and point cloud twice.
        /// </summary>
        public static void ReadSettings(Document doc)
        {
            Entity e = getSettingsEntity(doc);
            // With no valid settings entity the method returns before touching any plugin state.
            if (e == null || !e.IsValid())
            {
                return;
            }
            Schema SchemaId = RevitSettingsSchema.GetSchema();

            //Shader Values
            SelraLinPlugin.GetPluginManager().getPlaneShader().setEnabled("0", e.Get<bool>(SchemaId.GetField("ShaderEnabled")));
            // Each vector component reads the whole field again, with Revit converting the stored
            // value to meters.
            SelraLinPlugin.GetPluginManager().getPlaneShader().Center[0] = e.Get<XYZ>(SchemaId.GetField("ShaderCenter"), UnitTypeId.Meters).X;
            SelraLinPlugin.GetPluginManager().getPlaneShader().Center[1] = e.Get<XYZ>(SchemaId.GetField("ShaderCenter"), UnitTypeId.Meters).Y;
            SelraLinPlugin.GetPluginManager().getPlaneShader().Center[2] = e.Get<XYZ>(SchemaId.GetField("ShaderCenter"), UnitTypeId.Meters).Z;
            SelraLinPlugin.GetPluginManager().getPlaneShader().Direction[0] = e.Get<XYZ>(SchemaId.GetField("ShaderDirection"), UnitTypeId.Meters).X;
            SelraLinPlugin.GetPluginManager().getPlaneShader().Direction[1] = e.Get<XYZ>(SchemaId.GetField("ShaderDirection"), UnitTypeId.Meters).Y;
            SelraLinPlugin.GetPluginManager().getPlaneShader().Direction[2] = e.Get<XYZ>(SchemaId.GetField("ShaderDirection"), UnitTypeId.Meters).Z;
            SelraLinPlugin.GetPluginManager().getPlaneShader().Blend = e.Get<double>(SchemaId.GetField("ShaderBlend"), UnitTypeId.Meters);
            SelraLinPlugin.GetPluginManager().getPlaneShader().Distance = e.Get<double>(SchemaId.GetField("ShaderDistance"), UnitTypeId.Meters);
            SelraLinPlugin.GetPluginManager().getPlaneShader().Offset = e.Get<double>(SchemaId.GetField("ShaderOffset"), UnitTypeId.Meters);
            // Repeat and Hue are plain integers, so they are read without a unit.
            SelraLinPlugin.GetPluginManager().getPlaneShader().Repeat = e.Get<int>(SchemaId.GetField("ShaderRepeat"));
            SelraLinPlugin.GetPluginManager().getPlaneShader().Hue = e.Get<int>(SchemaId.GetField("ShaderHue"));
            // FromArgb takes alpha first, then red, green and blue, matching the byte fields read
            // here.
            SelraLinPlugin.GetPluginManager().getPlaneShader().Color_1 = System.Drawing.Color.FromArgb(e.Get<byte>(SchemaId.GetField("ShaderC1A")), e.Get<byte>(SchemaId.GetField("ShaderC1R")), e.Get<byte>(SchemaId.GetField("ShaderC1G")), e.Get<byte>(SchemaId.GetField("ShaderC1B")));
            SelraLinPlugin.GetPluginManager().getPlaneShader().Color_2 = System.Drawing.Color.FromArgb(e.Get<byte>(SchemaId.GetField("ShaderC2A")), e.Get<byte>(SchemaId.GetField("ShaderC2R")), e.Get<byte>(SchemaId.GetField("ShaderC2G")), e.Get<byte>(SchemaId.GetField("ShaderC2B")));
            SelraLinPlugin.GetPluginManager().getPlaneShader().Color_3 = System.Drawing.Color.FromArgb(e.Get<byte>(SchemaId.GetField("ShaderC3A")), e.Get<byte>(SchemaId.GetField("ShaderC3R")), e.Get<byte>(SchemaId.GetField("ShaderC3G")), e.Get<byte>(SchemaId.GetField("ShaderC3B")));

            //Viewpoint Values
            int viewCount = e.Get<int>(SchemaId.GetField("ViewCount"));
            // Splitting with StringSplitOptions.None keeps empty tokens in place, so an empty name
            // does not shift later fields. The trailing separator leaves one extra empty token at
            // the end, which is never read because the loop stops at ViewCount.
            string[] viewString = e.Get<string>(SchemaId.GetField("Views")).Split(new string[] { seperator }, StringSplitOptions.None);
            for (int i = 0; i < viewCount; i++)
            {
                Viewpoint viewpoint = new Viewpoint();
                // Each viewpoint takes 12 tokens: name, view ID, three center, three eye and three
                // up values, then lens length. For i = 2 the name is token 24 and the lens length
                // is token 35.
                viewpoint.Name = viewString[i * 12];
                View view = new View();
                view.ID = viewString[i * 12 + 1];
                // Numbers are read and written in the invariant culture, so a document reads back
                // the same under any culture.
                view.Center[0] = double.Parse(viewString[i * 12 + 2], CultureInfo.InvariantCulture);
                view.Center[1] = double.Parse(viewString[i * 12 + 3], CultureInfo.InvariantCulture);
                view.Center[2] = double.Parse(viewString[i * 12 + 4], CultureInfo.InvariantCulture);
                view.Eye[0] = double.Parse(viewString[i * 12 + 5], CultureInfo.InvariantCulture);
                view.Eye[1] = double.Parse(viewString[i * 12 + 6], CultureInfo.InvariantCulture);
                view.Eye[2] = double.Parse(viewString[i * 12 + 7], CultureInfo.InvariantCulture);
                view.Up[0] = double.Parse(viewString[i * 12 + 8], CultureInfo.InvariantCulture);
                view.Up[1] = double.Parse(viewString[i * 12 + 9], CultureInfo.InvariantCulture);
                view.Up[2] = double.Parse(viewString[i * 12 + 10], CultureInfo.InvariantCulture);
                view.LensLength = double.Parse(viewString[i * 12 + 11], CultureInfo.InvariantCulture);
                viewpoint.getViews().Add(view);
                // Each rebuilt viewpoint holds exactly one view, matching what WriteSettings
                // stores.
                SelraLinPlugin.GetPluginManager().getViewpoints().Add(viewpoint);
            }
            //Clip Values
            int stringInc = 0;
            // Any exception while reading clips or clip groups is caught and dropped. Clips added
            // before the failure stay in the plugin's lists, and reading goes on with point
            // clouds.
            try {
                //Single Clip Values
                int clipCount = e.Get<int>(SchemaId.GetField("ClipCount"));
                string[] clipString = e.Get<string>(SchemaId.GetField("Clips")).Split(new string[] { seperator }, StringSplitOptions.None);
                for (int i = 0; i < clipCount; i++)
                {
                    Clip c = new Clip(false);
                    c.setName(clipString[stringInc]);
                    c.setInvert(bool.Parse(clipString[stringInc + 1]));
                    c.setSelect(bool.Parse(clipString[stringInc + 2]));
                    // A single clip record is 18 tokens: name, invert, select and then 15 clip box
                    // values at offsets 3 to 17.
                    for (int j = 0; j < 15; j++)
                    {
                        c.getClipBox()[j] = double.Parse(clipString[stringInc + j + 3], CultureInfo.InvariantCulture);
                    }
                    // Moves to the next record. The second clip's name is token 18 and its last
                    // box value is token 35.
                    stringInc += 18;
                    SelraLinPlugin.GetPluginManager().getClips().Add(c);
                }
                //Group Clip Values
                stringInc = 0;
                int clipGroupCount = e.Get<int>(SchemaId.GetField("ClipGroupCount"));
                string[] clipGroupString = e.Get<string>(SchemaId.GetField("ClipGroups")).Split(new string[] { seperator }, StringSplitOptions.None);
                for (int i = 0; i < clipGroupCount; i++)
                {
                    ClipGroup cg = new ClipGroup();
                    cg.setName(clipGroupString[stringInc]);
                    cg.setInvert(bool.Parse(clipGroupString[stringInc + 1]));
                    // The stored clip count tells how many 18-token clip records follow the
                    // group's three header tokens.
                    int count = int.Parse(clipGroupString[stringInc + 2]);
                    for (int j = 0; j < count; j++)
                    {
                        Clip c = new Clip(false);
                        // Offsets 3, 4, 5 and 6 skip the group header, because stringInc already
                        // moves 18 per clip. For a group at 0 with two clips, clip names are
                        // tokens 3 and 21, and the next group starts at 36 + 3 = 39.
                        c.setName(clipGroupString[stringInc + 3]);
                        c.setInvert(bool.Parse(clipGroupString[stringInc + 4]));
                        c.setSelect(bool.Parse(clipGroupString[stringInc + 5]));
                        for (int k = 0; k < 15; k++)
                        {
                            c.getClipBox()[k] = double.Parse(clipGroupString[stringInc + k + 6], CultureInfo.InvariantCulture);
                        }
                        cg.getClips().Add(c);
                        stringInc += 18;
                    }
                    stringInc += 3;
                    SelraLinPlugin.GetPluginManager().getClipGroups().Add(cg);
                }
            }
            catch (Exception){}
            
            //PointCloud Values
            int pointCloudCount = e.Get<int>(SchemaId.GetField("PointCloudCount"));
            // Each point cloud takes 4 tokens: link ID, file location, enabled flag and colour
            // mode.
            string[] pointCloudString = e.Get<string>(SchemaId.GetField("PointCloudSettings")).Split(new string[] { seperator }, StringSplitOptions.None);
            for (int i = 0; i < pointCloudCount; i++)
            {
                // The cloud is loaded from its stored file location, token i*4+1, before its link
                // ID (token i*4) is applied. For i = 1 this reads tokens 4 to 7.
                PointCloudObject pco = SelraLinPlugin.GetPluginManager().loadPointCloudWithoutRevitRegister(pointCloudString[i * 4 + 1]);
                pco.setLinkID(pointCloudString[i * 4]);
                pco.setEnabled((bool.Parse(pointCloudString[i * 4 + 2])));
                pco.setColourMode((int.Parse(pointCloudString[i * 4 + 3])));
                // The object is passed to VPCPointCloudEngine.UpdatePCO only after its link ID,
                // enabled flag and colour mode have been set.
                VPCPointCloudEngine.UpdatePCO(pco);
            }
        }
        /// <summary>
        /// Creates a DataStorage element and sets entities on it, which Revit allows only inside an
        /// open transaction on the document.
        /// </summary>
        public static void WriteSettings(Document doc)
        {
            // An existing element is found by its marker Guid, so repeated saves reuse one
            // DataStorage element instead of adding new ones.
            DataStorage ds = getSettingsDataStorage(doc);
            if (ds == null)
            {
                ds = DataStorage.Create(doc);
            }
            Schema SchemaId = RevitSettingsSchema.GetSchema();
            // A fresh entity is built from the current plugin state on every call, so nothing from
            // the previous save is merged in.
            Entity eData = new Entity(SchemaId);

            //Shader Values
            eData.Set(SchemaId.GetField("ShaderEnabled"), SelraLinPlugin.GetPluginManager().getPlaneShader().isEnabled("0"));
            // The center and direction components are taken as meters and stored as XYZ values,
            // and ReadSettings reads them back in meters.
            eData.Set(SchemaId.GetField("ShaderCenter"), new XYZ(
                SelraLinPlugin.GetPluginManager().getPlaneShader().Center[0],
                SelraLinPlugin.GetPluginManager().getPlaneShader().Center[1],
                SelraLinPlugin.GetPluginManager().getPlaneShader().Center[2]), UnitTypeId.Meters);
            eData.Set(SchemaId.GetField("ShaderDirection"), new XYZ(
                SelraLinPlugin.GetPluginManager().getPlaneShader().Direction[0],
                SelraLinPlugin.GetPluginManager().getPlaneShader().Direction[1],
                SelraLinPlugin.GetPluginManager().getPlaneShader().Direction[2]), UnitTypeId.Meters);
            eData.Set(SchemaId.GetField("ShaderBlend"), SelraLinPlugin.GetPluginManager().getPlaneShader().Blend, UnitTypeId.Meters);
            eData.Set(SchemaId.GetField("ShaderDistance"), SelraLinPlugin.GetPluginManager().getPlaneShader().Distance, UnitTypeId.Meters);
            eData.Set(SchemaId.GetField("ShaderOffset"), SelraLinPlugin.GetPluginManager().getPlaneShader().Offset, UnitTypeId.Meters);
            eData.Set(SchemaId.GetField("ShaderRepeat"), SelraLinPlugin.GetPluginManager().getPlaneShader().Repeat);
            eData.Set(SchemaId.GetField("ShaderHue"), SelraLinPlugin.GetPluginManager().getPlaneShader().Hue);
            // Each colour channel is stored as its own byte field. The order of these writes does
            // not matter, because ReadSettings reads every field by name.
            eData.Set(SchemaId.GetField("ShaderC1R"), SelraLinPlugin.GetPluginManager().getPlaneShader().Color_1.R);
            eData.Set(SchemaId.GetField("ShaderC1G"), SelraLinPlugin.GetPluginManager().getPlaneShader().Color_1.G);
            eData.Set(SchemaId.GetField("ShaderC1B"), SelraLinPlugin.GetPluginManager().getPlaneShader().Color_1.B);
            eData.Set(SchemaId.GetField("ShaderC1A"), SelraLinPlugin.GetPluginManager().getPlaneShader().Color_1.A);
            eData.Set(SchemaId.GetField("ShaderC2R"), SelraLinPlugin.GetPluginManager().getPlaneShader().Color_2.R);
            eData.Set(SchemaId.GetField("ShaderC2G"), SelraLinPlugin.GetPluginManager().getPlaneShader().Color_2.G);
            eData.Set(SchemaId.GetField("ShaderC2B"), SelraLinPlugin.GetPluginManager().getPlaneShader().Color_2.B);
            eData.Set(SchemaId.GetField("ShaderC2A"), SelraLinPlugin.GetPluginManager().getPlaneShader().Color_2.A);
            eData.Set(SchemaId.GetField("ShaderC3R"), SelraLinPlugin.GetPluginManager().getPlaneShader().Color_3.R);
            eData.Set(SchemaId.GetField("ShaderC3G"), SelraLinPlugin.GetPluginManager().getPlaneShader().Color_3.G);
            eData.Set(SchemaId.GetField("ShaderC3B"), SelraLinPlugin.GetPluginManager().getPlaneShader().Color_3.B);
            eData.Set(SchemaId.GetField("ShaderC3A"), SelraLinPlugin.GetPluginManager().getPlaneShader().Color_3.A);

            //Viewpoint Values
            List<Viewpoint> vps = SelraLinPlugin.GetPluginManager().getViewpoints();
            // ViewCount is the only thing that limits how many viewpoint records ReadSettings
            // reads.
            eData.Set(SchemaId.GetField("ViewCount"), vps.Count);
            string viewString = "";
            foreach (Viewpoint viewpoint in vps)
            {
                // Only the first view of each viewpoint is stored, so a viewpoint with several
                // views loses the others on reload.
                View view = viewpoint.getViews()[0];
                // Every value, including the last, is followed by the separator, and the order
                // here must match the 12 offsets used in ReadSettings. Numbers are written in the
                // invariant culture so they parse back the same way.
                viewString = viewString + viewpoint.Name + seperator + 
                    view.ID + seperator + 
                    view.Center[0].ToString(CultureInfo.InvariantCulture) + seperator +
                    view.Center[1].ToString(CultureInfo.InvariantCulture) + seperator +
                    view.Center[2].ToString(CultureInfo.InvariantCulture) + seperator +
                    view.Eye[0].ToString(CultureInfo.InvariantCulture) + seperator +
                    view.Eye[1].ToString(CultureInfo.InvariantCulture) + seperator +
                    view.Eye[2].ToString(CultureInfo.InvariantCulture) + seperator +
                    view.Up[0].ToString(CultureInfo.InvariantCulture) + seperator +
                    view.Up[1].ToString(CultureInfo.InvariantCulture) + seperator +
                    view.Up[2].ToString(CultureInfo.InvariantCulture) + seperator +
                    view.LensLength.ToString(CultureInfo.InvariantCulture) + seperator;
            }
            eData.Set(SchemaId.GetField("Views"), viewString);

            //Clip Values
            List<Clip> colsingle = SelraLinPlugin.GetPluginManager().getClips();
            eData.Set(SchemaId.GetField("ClipCount"), colsingle.Count);
            string clipString = "";
            foreach (Clip c in colsingle)
            {
                // Booleans joined into a string become "True" or "False", which bool.Parse accepts
                // when reading.
                clipString = clipString + c.getName() + seperator +
                    (c.getInvert()) + seperator +
                    (c.getSelect()) + seperator;
                // Exactly 15 clip box values follow the three header tokens, giving the fixed
                // 18-token record ReadSettings steps through.
                for (int i = 0; i < 15; i++)
                {
                    clipString = clipString + c.getClipBox()[i].ToString(CultureInfo.InvariantCulture) + seperator;
                }
            }
            eData.Set(SchemaId.GetField("Clips"), clipString);
            List<ClipGroup> colGroup = SelraLinPlugin.GetPluginManager().getClipGroups();
            eData.Set(SchemaId.GetField("ClipGroupCount"), colGroup.Count);
            string clipGroupString = "";
            foreach (ClipGroup cg in colGroup)
            {
                clipGroupString = clipGroupString + cg.getName() + seperator +
                    (cg.getInvert()) + seperator;
                // The clip count is written before the clip records so the reader knows how many
                // 18-token records belong to this group.
                int count = cg.getClips().Count;
                clipGroupString = clipGroupString + (count) + seperator;
                // Member clips use the same 18-token layout as single clips, placed right after
                // the group's three header tokens.
                foreach (Clip c in cg.getClips())
                {
                    clipGroupString = clipGroupString + c.getName() + seperator +
                    (c.getInvert()) + seperator +
                    (c.getSelect()) + seperator;
                    for (int i = 0; i < 15; i++)
                    {
                        clipGroupString = clipGroupString + c.getClipBox()[i].ToString(CultureInfo.InvariantCulture) + seperator;
                    }
                }
            }
            eData.Set(SchemaId.GetField("ClipGroups"), clipGroupString);

            //PointCloud Values
            List<PointCloudObject> pcs = SelraLinPlugin.GetPluginManager().getPointCloudsObjects();
            eData.Set(SchemaId.GetField("PointCloudCount"), pcs.Count);
            string pcString = "";
            foreach (PointCloudObject pc in pcs)
            {
                // Token order (link ID, file location, enabled, colour mode) must match the i*4
                // offsets read in ReadSettings.
                pcString = pcString +
                    (pc.getLinkID()) + seperator+
                    (pc.getFileLocation()) + seperator +
                    (pc.isEnabled()) + seperator +
                    (pc.getColourMode()) + seperator;
            }
            eData.Set(SchemaId.GetField("PointCloudSettings"), pcString);

            //DataStorage Values
            Entity eUniqueId = new Entity(DataStorageUniqueIdSchema.GetSchema());
            // This marker entity lets getSettingsDataStorage pick out this element from other
            // DataStorage elements in the document.
            eUniqueId.Set<Guid>("Id", settingDsId);
            // Setting an entity replaces any entity of the same schema already on the element, so
            // both the marker and the settings are overwritten on each save.
            ds.SetEntity(eUniqueId);
            ds.SetEntity(eData);
        }
        /// <summary>
        /// Returns the first DataStorage whose marker entity holds settingDsId, or null when none
        /// exists yet.
        /// </summary>
        private static DataStorage getSettingsDataStorage(Document doc)
        {
            FilteredElementCollector dataStorageCol = new FilteredElementCollector(doc);
            foreach (DataStorage ds in dataStorageCol.OfClass(typeof(DataStorage)))
            {
                Entity e = ds.GetEntity(DataStorageUniqueIdSchema.GetSchema());
                // An element with no entity of the marker schema returns an invalid entity, and it
                // is skipped.
                if (e.IsValid())
                {
                    if (e.Get<Guid>("Id").Equals(settingDsId))
                        return ds;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the settings entity from the first DataStorage element that has one. It matches
        /// on the settings schema alone, not on the marker Guid.
        /// </summary>
        private static Entity getSettingsEntity(Document doc)
        {
            FilteredElementCollector settingsCol = new FilteredElementCollector(doc);
            foreach (DataStorage ds in settingsCol.OfClass(typeof(DataStorage)))
            {
                Entity e = ds.GetEntity(RevitSettingsSchema.GetSchema());
                // An invalid entity means this element has no settings stored, so the search moves
                // on to the next element.
                if (e.IsValid())
                {
                    return e;
                }
            }
            // Null tells ReadSettings that the document holds no saved settings.
            return null;
        }
    }
}
