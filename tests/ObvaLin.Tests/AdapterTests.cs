using Xunit;

namespace ObvaLin.Tests
{
    public class AdapterTests : ModuleTest
    {
        [Fact]
        public void GetIntelNetAdapter_ListsThePresentAdapters()
        {
            Assert.Equal(new[] { X710, X710_2, I350, I350_2 }, Run("Get-IntelNetAdapter | Value Name"));
            Assert.Equal(new[] { X710, X710_2 }, Run("Get-IntelNetAdapter -Name '*X710*' | Value Name"));
            Assert.Empty(Run("Get-IntelNetAdapter -Name NoSuchAdapter"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void GetIntelNetAdapter_TakesWildcardsAndQuotesInNames()
        {
            Assert.Equal(new[] { I350_2 }, Run("Get-IntelNetAdapter -Name 'Intel(R) Ethernet Server Adapter I350-T2 ?2' | Value Name"));
            Assert.Empty(Run("Get-IntelNetAdapter -Name \"Intel(R) Ethernet Server Adapter I350-T2 '2\\\""));
            Assert.Empty(Errors);
        }
    }
}
