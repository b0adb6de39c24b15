using System.IO;
using MelviRo.Adapter411.Catalog;
using Xunit;

namespace MelviRo.Maxxforce.Tests
{
    public class CatalogReaderTests
    {
        [Fact]
        public void EmptyWindowsFolderGivesOnlyAWarning()
        {
            CatalogResult r = CatalogReader.Scan("");
            Assert.Empty(r.APIs);
            Assert.Single(r.Warnings);
        }
    }
}
