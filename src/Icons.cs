/*
 * Serves the add-in's icon images as byte arrays taken from resources embedded in the assembly.
 * Each public property reads its own Lazy field, whose factory calls Read on first access and
 * keeps the result for later reads.
 */
using System;
using System.IO;
using System.Reflection;

namespace WelteRa
{
    //the add-in's icons, each read once from the assembly's embedded resources
    internal static class Icons
    {
        internal static byte[] Setup => setup.Value;
        internal static byte[] Download => download.Value;
        internal static byte[] Repeat => repeat.Value;
        internal static byte[] Overview => overview.Value;
        internal static byte[] Points => points.Value;

        /// <summary>
        /// With this default Lazy constructor, an exception thrown by Read is cached too, so a
        /// missing icon fails the same way on every later access.
        /// </summary>
        private static Lazy<byte[]> Embedded(string fileName) => new Lazy<byte[]>(() =>
            Read("WelteRa.Resources." + fileName));

        //the whole resource as a byte array, so the stream is released the moment this returns
        private static byte[] Read(string logicalName)
        {
            using (var stream = typeof(Icons).Assembly.GetManifestResourceStream(logicalName))
            {
                // GetManifestResourceStream gives null when no resource carries exactly this name.
                if (stream == null)
                {
                    throw new InvalidOperationException(
                        "Embedded icon '" + logicalName + "' is missing from " +
                        typeof(Icons).Assembly.GetName().Name + ".");
                }
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Creating these Lazy objects reads nothing; a file is only loaded when its property is
        /// first used.
        /// </summary>
        private static readonly Lazy<byte[]> setup = Embedded("setupIcon.png");
        private static readonly Lazy<byte[]> download = Embedded("downloadIcon.png");
        private static readonly Lazy<byte[]> repeat = Embedded("repeatIcon.png");
        private static readonly Lazy<byte[]> overview = Embedded("overviewIcon.png");
        private static readonly Lazy<byte[]> points = Embedded("pointsIcon.png");
    }
}
