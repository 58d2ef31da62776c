/*
 * Bit flags choosing which parts of a Windows security descriptor an operation covers: owner,
 * group, DACL, SACL, and protected or unprotected inheritance for each list.
 */
using System;
using System.Security.Principal;
using System.Security;

namespace Dokan {
    [Flags]
#pragma warning disable 0169
    enum SECURITY_INFORMATION : uint {
        OWNER_SECURITY_INFORMATION = 0x00000001,
        GROUP_SECURITY_INFORMATION = 0x00000002,
        DACL_SECURITY_INFORMATION = 0x00000004,
        SACL_SECURITY_INFORMATION = 0x00000008,
        UNPROTECTED_SACL_SECURITY_INFORMATION = 0x10000000,
        UNPROTECTED_DACL_SECURITY_INFORMATION = 0x20000000,
        PROTECTED_SACL_SECURITY_INFORMATION = 0x40000000,
        PROTECTED_DACL_SECURITY_INFORMATION = 0x80000000,
    }
}
