// The net48 build's own copies of the few newer .NET members that the program calls and that
// neither .NET Framework nor Polyfill provides. The net10.0-windows build leaves this file out.
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace SackRecover
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    internal static class Net48Extensions
    {
        extension(TextBox box)
        {
            // .NET Framework's TextBox has no cue text, so the hint is kept as its accessible description.
            public string PlaceholderText
            {
                get => box.AccessibleDescription ?? "";
                set => box.AccessibleDescription = value;
            }
        }

        extension(FolderBrowserDialog dialog)
        {
            // .NET Framework's folder dialog always shows its description above the tree.
            public bool UseDescriptionForTitle
            {
                get => false;
                set { }
            }
        }

        // Imports a P-256 SubjectPublicKeyInfo: the DER sequence of the algorithm identifiers and an
        // uncompressed point, whose last 64 bytes are X and Y.
        public static void ImportSubjectPublicKeyInfo(this ECDsa key, ReadOnlySpan<byte> source, out int bytesRead)
        {
            byte[] prefix = Convert.FromHexString("3059301306072A8648CE3D020106082A8648CE3D03010703420004");
            if (source.Length < prefix.Length + 64 || !source.Slice(0, prefix.Length).SequenceEqual(prefix))
            {
                throw new CryptographicException("Unsupported public key.");
            }
            key.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = source.Slice(prefix.Length, 32).ToArray(),
                    Y = source.Slice(prefix.Length + 32, 32).ToArray()
                }
            });
            bytesRead = prefix.Length + 64;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // Array ranges such as args[..index] compile to this call.
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var part = new T[length];
            Array.Copy(array, offset, part, 0, length);
            return part;
        }
    }
}

namespace System.IO
{
    internal static class RandomAccess
    {
        // The handle stays owned by its FileStream, so the stream made here must not close it.
        public static int Read(SafeFileHandle handle, Span<byte> buffer, long fileOffset)
        {
            using var stream = new FileStream(new SafeFileHandle(handle.DangerousGetHandle(), ownsHandle: false), FileAccess.Read, 1);
            stream.Position = fileOffset;
            int total = 0;
            int read;
            while (total < buffer.Length && (read = stream.Read(buffer.Slice(total))) > 0)
            {
                total += read;
            }
            return total;
        }
    }
}
