using System;

namespace BRASATEC.Data
{
    public static class UniqueIdentifier
    {
        /// <summary>
        /// Returns a new string that no other call returns.
        /// </summary>
        public static string Generate()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
