/*
 * Checks that after EmbeddedAssemblyLoader.Initialize the xxHash assembly comes from memory rather
 * than disk. A partial name and the full name must give the same Assembly object, and that object
 * must have no file location. Its XXH64 type must also hash a known sentence to the expected
 * value.
 */
using System;
using System.Reflection;
using System.Text;
using Xunit;

namespace MidaNia.Tests
{
    public class EmbeddedAssemblyLoaderTests
    {
        private const string XxHashName = "K4os.Hash.xxHash, Version=1.0.8.0, Culture=neutral, PublicKeyToken=32cd54395057cec3";

        [Fact]
        public void LoadsXxHashFromTheExesOwnResource()
        {
            // Runs before any Assembly.Load call so that the names below can resolve through it.
            EmbeddedAssemblyLoader.Initialize();

            // A partial name first, then the full one: both come to the one copy that the resource gave
            Assembly byPartialName = Assembly.Load("K4os.Hash.xxHash, PublicKeyToken=32cd54395057cec3");
            Assembly byFullName = Assembly.Load(XxHashName);

            Assert.Equal(XxHashName, byPartialName.FullName);
            // An empty Location means the assembly was loaded from bytes, not from a file on disk.
            Assert.Equal(string.Empty, byPartialName.Location);
            Assert.Same(byPartialName, byFullName);

            // The type is reached only through reflection, so dynamic lets Update and Digest bind
            // at run time.
            dynamic hasher = Activator.CreateInstance(byPartialName.GetType("K4os.Hash.xxHash.XXH64"));
            byte[] input = Encoding.ASCII.GetBytes("The quick brown fox jumps over the lazy dog");
            hasher.Update(input, 0, input.Length);
            Assert.Equal(0x0B242D361FDA71BCUL, (ulong)hasher.Digest());
        }
    }
}
