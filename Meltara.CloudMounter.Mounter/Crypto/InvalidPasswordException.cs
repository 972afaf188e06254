/*
 * Raised when the signature's tag matches neither form the crypto signs.
 */
using System;

namespace Meltara.CloudMounter.Mounter.Crypto
{
    public class InvalidPasswordException : Exception
    {
    }
}
