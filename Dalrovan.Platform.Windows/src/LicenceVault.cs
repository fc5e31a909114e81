/*
 * Where the licence token, key and device id are kept: in a portable run, the kit's own store;
 * otherwise a file in the data directory sealed with DPAPI for this Windows account, so a copy of
 * the file on another account or PC reads as empty.
 */
using Dalrovan.Core.Plans;

namespace Dalrovan.Platform.Windows;

public static class LicenceVault
{
    public static ISecretStore Open(string dataDirectory) =>
        PortableSession.Kit is not null
            ? PortableSession.Licence()
            : new FileSecretStore(Path.Combine(dataDirectory, "licence.dat"), Native.Protect, Native.Unprotect);
}
