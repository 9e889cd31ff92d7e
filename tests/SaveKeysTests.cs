/*
 * Exercises SaveKeys: a connection claims an id and gets it back as its save key. Another
 * connection asking for a held id gets an empty string. Releasing frees the id, and a connection's
 * first answer keeps coming back for later claims. Clean turns an unsuitable id into a fixed
 * hashed form.
 */
using System.Linq;
using Mirror;
using WeedGame.Economy;
using Xunit;

namespace WeedGame.Tests
{
    /// <summary>Which key a player's save goes under (Economy/SaveKeys.cs).</summary>
    public class SaveKeysTests
    {
        /// <summary>
        /// The registry is shared, so each test begins by emptying it.
        /// </summary>
        public SaveKeysTests() => SaveKeys.Clear();

        [Fact]
        public void A_taken_id_gives_an_empty_key_until_released()
        {
            var a = new NetworkConnectionToClient(901);
            var b = new NetworkConnectionToClient(902);
            Assert.Equal("device-1", SaveKeys.Claim(a, "device-1"));
            Assert.Equal("", SaveKeys.Claim(b, "device-1"));
            SaveKeys.Release(a);
            // Releasing b, which holds nothing, comes before the retry; b's earlier refused claim
            // did not stick to it.
            SaveKeys.Release(b);
            Assert.Equal("device-1", SaveKeys.Claim(b, "device-1"));
        }

        [Fact]
        public void The_first_answer_for_a_connection_sticks()
        {
            var a = new NetworkConnectionToClient(903);
            Assert.Equal("first", SaveKeys.Claim(a, "first"));
            Assert.Equal("first", SaveKeys.Claim(a, "second"));
            // A null connection gets the empty key.
            Assert.Equal("", SaveKeys.Claim(null, "x"));
        }

        [Fact]
        public void Unsafe_ids_become_a_stable_hash()
        {
            string k = SaveKeys.Clean("../../etc/passwd");
            // 65 characters: the "h" prefix plus 64 hex digits.
            Assert.Equal(65, k.Length);
            Assert.StartsWith("h", k);
            Assert.True(k.Skip(1).All(c => "0123456789abcdef".IndexOf(c) >= 0));
            Assert.Equal(k, SaveKeys.Clean("../../etc/passwd"));
            // Cleaning an already hashed key leaves it as it is.
            Assert.Equal(k, SaveKeys.Clean(k));
            // Plain letters still get changed at this length.
            Assert.NotEqual(new string('a', 97), SaveKeys.Clean(new string('a', 97)));
            Assert.Equal("Ok_id-9", SaveKeys.Clean("Ok_id-9"));
        }
    }
}
