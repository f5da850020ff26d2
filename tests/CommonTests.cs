/*
 * Tests the composition catalog's design-time filtering, the square rule of the crop view model,
 * the settings save command and file-name cleaning. Two exports of IThing share the contract name
 * "Thing", and one of them is marked DesignTime. A container built over both types, with
 * designTime false or true, shows which export each kind of import gets. Test parallelization is
 * turned off for the whole assembly, so these tests run one after another with the other test
 * classes.
 */
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using Common.Composition;
using Common.Settings;
using Common.Tools;
using Common.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public interface IThing { }

    [DesignTimeExport("Thing", typeof(IThing))]
    public class RuntimeThing : IThing { }

    /// <summary>
    /// DesignTime = true marks this export as the design-time variant of the same contract. In
    /// design mode a single import is expected to get it instead of RuntimeThing.
    /// </summary>
    [DesignTimeExport("Thing", typeof(IThing), DesignTime = true)]
    public class DesignThing : IThing { }

    public class CommonTests
    {
        /// <summary>
        /// Each call builds a fresh container, so the two modes share no export instances. The flag
        /// goes to the DRPartCatalog that wraps a TypeCatalog of both Thing types.
        /// </summary>
        private static CompositionContainer Container(bool designTime)
        {
            return new CompositionContainer(new DRPartCatalog(new TypeCatalog(typeof(RuntimeThing), typeof(DesignThing)), designTime));
        }

        [Fact]
        public void SingleImportSeesTheRuntimeExportAtRunTimeAndTheDesignTimeExportInDesignMode()
        {
            Assert.IsType<RuntimeThing>(Container(false).GetExportedValue<IThing>("Thing"));
            Assert.IsType<DesignThing>(Container(true).GetExportedValue<IThing>("Thing"));
        }

        [Fact]
        public void ManyImportDropsDesignTimeExportsAtRunTimeOnly()
        {
            Assert.IsType<RuntimeThing>(Container(false).GetExportedValues<IThing>("Thing").Single());
            // In design mode a many-import keeps both exports, hence the count of 2. At run time
            // only the runtime export is left.
            Assert.Equal(2, Container(true).GetExportedValues<IThing>("Thing").Count());
        }

        [Fact]
        public void SquareCropShrinksToTheSmallerSideAndKeepsSidesEqual()
        {
            var crop = new CropViewModel { Width = 300, Height = 200 };
            // Starting from 300 by 200, turning square on is expected to bring both sides to the
            // smaller one, 200.
            crop.IsSquareSize = true;
            Assert.Equal(200, crop.Width);
            Assert.Equal(200, crop.Height);

            // From then on each side follows the other: a width of 150 gives a height of 150, and
            // a height of 120 then gives a width of 120.
            crop.Width = 150;
            Assert.Equal(150, crop.Height);
            crop.Height = 120;
            Assert.Equal(120, crop.Width);
        }

        [Fact]
        public void SaveSettingsCommandRaisesSaveSettingsEvent()
        {
            var settings = new SettingsViewModel();
            int raised = 0;
            settings.SaveSettingsEvent += (s, e) => raised++;
            settings.SaveSettingsCommand.Execute(null);
            Assert.Equal(1, raised);
        }

        [Fact]
        public void CleanFileNameReplacesInvalidCharacters()
        {
            // Slashes are not allowed in a file name and are expected to come back as dashes. Null
            // passes through as null.
            Assert.Equal("2026-12-14.png", StringUtils.CleanFileName("2026/12/14.png"));
            Assert.Null(StringUtils.CleanFileName(null));
        }
    }
}
