/*
 * Checks that GetItemByKey splits text on "::" and returns the item at a zero-based key.
 */
using Xunit;

namespace KAT500_Remote.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// A leading separator stays attached to item 0, so "::button::tune::1" yields "::button",
        /// not an empty item.
        /// </summary>
        [Theory]
        [InlineData("login::admin::secret", 0, "login")]
        [InlineData("login::admin::secret", 1, "admin")]
        [InlineData("login::admin::secret", 2, "secret")]
        [InlineData("::button::tune::1", 0, "::button")]
        [InlineData("::button::tune::1", 1, "tune")]
        [InlineData("::button::tune::1", 2, "1")]
        public void GetItemByKeyReturnsTheItemAtThatKey(string data, int key, string expected)
        {
            Assert.Equal(expected, Protocol.GetItemByKey(data, key));
        }
    }
}
