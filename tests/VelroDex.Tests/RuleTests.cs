/*
 * Checks rules the manager keeps about when it saves and loads a part's state, how old projects'
 * cloud quality is raised, the visible box around the pivot, what happens with no active document,
 * and how SwAddin compares id lists. Each test except the id comparison runs on a fresh Session
 * with one loaded cloud.
 */
using AllaRo.api;
using SolidWorks.Interop.sldworks;
using VelroDex;
using Xunit;

namespace Tests
{
    [Collection("Eto")]
    public class RuleTests
    {
        [Fact]
        public void SaveAndResetOnLoadOnlyWhileTheDocumentEditsItself()
        {
            using (Session s = new Session())
            {
                s.cloud(0, 0, 0, 1, 1, 1);
                // While the part is not editing itself, onSave writes nothing, so the property
                // reads as an empty string.
                s.Part.EditingSelf = false;
                s.Manager.onSave(s.Part);
                Assert.Equal("", s.Part.Extension.CustomPropertyManager[""].Get("Daltarel4D"));

                s.Part.EditingSelf = true;
                // A save made while editing itself does write the property, which the load below
                // reads back.
                s.Manager.onSave(s.Part);
                s.Part.EditingSelf = false;
                // Not editing itself, the stored cloud is added to the one already open.
                s.Manager.onLoad(s.Part, false);
                Assert.Equal(2, s.Manager.getPointCloudsObjects().Count);
            }
        }

        [Theory]
        [InlineData("2022.0.0.0", 100f)]
        [InlineData("2024.3.0.0", 50f)]
        public void CloudQualityBelowHundredIsRaisedOnlyForProjectsUpTo2023(string version, float quality)
        {
            using (Session s = new Session())
            {
                s.cloud(0, 0, 0, 1, 1, 1).setQuality(50f);
                s.Manager.onSave(s.Part);
                CustomPropertyManager properties = s.Part.Extension.CustomPropertyManager[""];
                // Replaces the manager's own quoted version in the saved property with the test's
                // version, then writes the property back for onLoad to read.
                properties.Add3("Daltarel4D", 30, properties.Get("Daltarel4D").Replace("\"" + s.Manager.getVersion() + "\"", "\"" + version + "\""), 1);

                s.Manager.onLoad(s.Part, false);
                // A 2022 project raises the saved quality from 50 to 100. A 2024 project keeps 50.
                Assert.Equal(quality, Assert.Single(s.Manager.getPointCloudsObjects()).getQuality());
            }
        }

        [Fact]
        public void VisibleBoxIsACubeRoundThePivotHoldingEveryCloudAtAnyTurn()
        {
            using (Session s = new Session())
            {
                PointCloudObject pc = s.cloud(9, -1, -1, 11, 1, 1);
                double r = pc.getRadius();
                // The pivot sits at the cloud's centre, (10,0,0).
                s.Manager.setPivotPoint(new double[] { 10, 0, 0 });
                Assert.True(s.Part.Extension.GetVisibleBox(out MathPoint min, out MathPoint max));
                // The cloud's bounding cube corners lie r * sqrt(3) from its own centre, which is the pivot here.
                double d = r * System.Math.Sqrt(3);
                Assert.Equal(10 - d, min.ArrayData[0], 6);
                // Corners at the pivot ± d: min x is 10 - d, and max z is 0 + d.
                Assert.Equal(d, max.ArrayData[2], 6);
            }
        }

        [Fact]
        public void WithoutAnActiveDocumentNoSliceIsAddedAndNothingIsZoomed()
        {
            using (Session s = new Session())
            {
                PointCloudObject pc = s.cloud(0, 0, 0, 1, 1, 1);
                // With no active document, addSlice returns null and adds nothing, and
                // focusPointCloud leaves the zoom box unset.
                s.App.ActiveDoc = null;
                Assert.Null(s.Manager.addSlice(false));
                Assert.Empty(s.Manager.getSlices());
                s.Manager.focusPointCloud(pc);
                Assert.Null(s.Part.IActiveView.ZoomBox);
            }
        }

        [Fact]
        public void CompareIDsIgnoresOrderButNotCounts()
        {
            Session.licence();
            SwAddin addin = new SwAddin();
            // Equal when both arrays hold the same values with the same counts, in any order.
            // {1,1,2} against {1,2,2} fails, and so do arrays of different lengths.
            Assert.True(addin.CompareIDs(new[] { 3, 1, 2 }, new[] { 1, 2, 3 }));
            Assert.False(addin.CompareIDs(new[] { 1, 1, 2 }, new[] { 1, 2, 2 }));
            Assert.False(addin.CompareIDs(new[] { 1, 2 }, new[] { 1, 2, 3 }));
        }
    }
}
