using System;
using System.Security.Cryptography;
using System.Text;

namespace SolvoZo.Betta.Extra
{
    /// <summary>
    /// Name-based GUIDs (RFC 4122 version 5, SHA-1): the same namespace and name always give the
    /// same GUID, so a measurement gets the same unique id wherever it is stored.
    /// </summary>
    public static class GuidUtility
    {
        public static Guid Create(Guid namespaceId, string name)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] namespaceBytes = namespaceId.ToByteArray();
            SwapByteOrder(namespaceBytes);

            byte[] hash;
            using (SHA1 sha1 = SHA1.Create())
            {
                sha1.TransformBlock(namespaceBytes, 0, namespaceBytes.Length, null, 0);
                sha1.TransformFinalBlock(nameBytes, 0, nameBytes.Length);
                hash = sha1.Hash;
            }

            byte[] newGuid = new byte[16];
            Array.Copy(hash, 0, newGuid, 0, 16);
            newGuid[6] = (byte)((newGuid[6] & 0x0F) | (5 << 4));
            newGuid[8] = (byte)((newGuid[8] & 0x3F) | 0x80);
            SwapByteOrder(newGuid);
            return new Guid(newGuid);
        }

        // Guid.ToByteArray gives the first three fields little-endian; RFC 4122 works in network order.
        private static void SwapByteOrder(byte[] guid)
        {
            Swap(guid, 0, 3);
            Swap(guid, 1, 2);
            Swap(guid, 4, 5);
            Swap(guid, 6, 7);
        }

        private static void Swap(byte[] guid, int left, int right)
        {
            byte temp = guid[left];
            guid[left] = guid[right];
            guid[right] = temp;
        }
    }
}
