/*
 * Tests the FileDirectory helpers inside a fresh temp folder with a unique name, which Dispose
 * deletes recursively after each test. MakeFile writes a file at a relative path and creates its
 * parent folders first. The tests check four things: creating a folder from a path that ends in a
 * file name makes only the parent folders; listing gives immediate subfolders only; copying merges
 * into an existing tree and overwrites files; moving leaves no source behind.
 */
using System;
using System.IO;
using System.Linq;
using AutoUpgradeUtils;
using Xunit;

namespace AutoUpgradeUtils.Tests
{
    public class FileDirectoryTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "fd-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Every test creates something under root, because Directory.Delete throws when the folder
        /// does not exist.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string MakeFile(string relative, string text)
        {
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void CreateFolderPath_CreatesFolderOrFilesFolder()
        {
            Assert.True(FileDirectory.CreateFolderPath(Path.Combine(root, "a", "b")));
            Assert.True(Directory.Exists(Path.Combine(root, "a", "b")));

            FileDirectory.CreateFolderPath(Path.Combine(root, "c", "d", "configuration.xml"));
            Assert.True(Directory.Exists(Path.Combine(root, "c", "d")));
            Assert.False(Directory.Exists(Path.Combine(root, "c", "d", "configuration.xml")));
            // A bare file name with no folder part still reports success.
            Assert.True(FileDirectory.CreateFolderPath("configuration.xml"));
        }

        [Fact]
        public void GetChildDirectoryName_GivesSubfolderNames()
        {
            Directory.CreateDirectory(Path.Combine(root, "b", "deep"));
            Directory.CreateDirectory(Path.Combine(root, "c"));

            // The nested "deep" folder is not listed. The names are sorted before comparing
            // because enumeration order is not guaranteed.
            Assert.Equal(new[] { "b", "c" }, FileDirectory.GetChildDirectoryName(root).OrderBy(n => n));
        }

        [Fact]
        public void CopyDirectory_CopiesTreeAndOverwrites()
        {
            MakeFile("from/a.txt", "new");
            MakeFile("from/sub/inner/b.txt", "b");
            MakeFile("to/a.txt", "old");

            // "to" already holds a.txt containing "old", so this copy must overwrite it and create
            // sub/inner.
            FileDirectory.CopyDirectory(Path.Combine(root, "from"), Path.Combine(root, "to"));

            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "to", "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(root, "to", "sub", "inner", "b.txt")));

            // A target whose name contains a dot, such as v1.2, is still created as a folder.
            FileDirectory.CopyDirectory(Path.Combine(root, "from"), Path.Combine(root, "v1.2"));
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "v1.2", "a.txt")));

            // A missing source throws nothing and creates no target.
            FileDirectory.CopyDirectory(Path.Combine(root, "missing"), Path.Combine(root, "none"));
            Assert.False(Directory.Exists(Path.Combine(root, "none")));
        }

        [Fact]
        public void MoveDirectory_MovesTree()
        {
            MakeFile("from/sub/b.txt", "b");

            FileDirectory.MoveDirectory(Path.Combine(root, "from"), Path.Combine(root, "to"));

            Assert.Equal("b", File.ReadAllText(Path.Combine(root, "to", "sub", "b.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "from")));
        }
    }
}
