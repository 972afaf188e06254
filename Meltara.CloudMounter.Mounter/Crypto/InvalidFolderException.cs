/*
 * Folder errors; catching the base also catches its NotEncrypted and Locked subtypes.
 */
using System;

namespace Meltara.CloudMounter.Mounter.Crypto
{
    public class InvalidFolderException : Exception
    {
        public class NotEncrypted : InvalidFolderException
        {
        }

        public class Locked : InvalidFolderException
        {
        }
    }
}
