using System.Collections.Generic;
using Xunit;

namespace Launcher_vellelix.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void NewerVersionOnlyOnceTheInfosAreReadAndTheirBuildIsAbove()
        {
            // Its own check asks the update page of a domain that does not resolve here, and changes nothing.
            AutoUpdate update = new AutoUpdate("1.2.0", 5);
            Assert.False(update.IsNewerVersionAvailable());

            update.UpdateInfos = new Dictionary<string, string> { { "Version", "1.3.0" }, { "Build", "6" }, { "Link", "http://127.0.0.1/setup.exe" } };
            Assert.False(update.IsNewerVersionAvailable());

            update.IsVersionChecked = true;
            Assert.True(update.IsNewerVersionAvailable());

            update.UpdateInfos["Build"] = "5";
            Assert.False(update.IsNewerVersionAvailable());
        }
    }
}
