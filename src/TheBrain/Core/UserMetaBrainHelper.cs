using System.Security.Cryptography;

namespace TheBrain.Core
{
    /// <summary>
    /// Each user has one meta brain (the brain box); its id is derived from the user id, so it is
    /// known without a lookup.
    /// </summary>
    public static class UserMetaBrainHelper
    {
        private static readonly byte[] Salt = "UserMetaBrain"u8.ToArray();

        public static Guid GetBrainId(Guid userId)
        {
            var hash = MD5.HashData([.. userId.ToByteArray(), .. Salt]);
            // Mark it as a name-based (version 3) UUID.
            hash[7] = (byte)((hash[7] & 0x0F) | 0x30);
            hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
            return new Guid(hash);
        }

        public static bool IsUserMetaBrainId(Guid brainId, Guid userId) =>
            userId != Guid.Empty && brainId == GetBrainId(userId);
    }
}
