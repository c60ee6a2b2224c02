using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DRAVEVIA.CIU.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRAVEVIA.CIU.NmsContexts.Tests
{
    /// <summary>
    /// Points the program at a copy of the shipped settings, changed by the test, in a folder of its own.
    /// </summary>
    static class Settings
    {
        public static string Use(Action<XElement> edit = null)
        {
            var dir = Directory.CreateTempSubdirectory("nms-test-").FullName;
            foreach (var file in new[] { "appsettings.config", "esbclient.config" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
            var path = Path.Combine(dir, "appsettings.config");
            var root = XElement.Load(path);
            edit?.Invoke(root);
            root.Save(path);
            FileUtils.AppDirectory = dir;
            return dir;
        }

        /// <summary>
        /// The first element of that name below root, e.g. Element(root, "NmsCameraConfig").
        /// </summary>
        public static XElement Element(XElement root, string name) => root.Descendants(name).First();
    }
}
