using System;
using System.Runtime.InteropServices;

namespace Galdevia.MCM.Shared {
    /// <summary>
    /// Sequential layout keeps field order and size matching the native ACL header for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ACL_HEADER {
        public byte AclRevision; // Specifies the revision level of the ACL.This value should be ACL_REVISION for ACLs applied.
        public byte Sbz1; //Reserved for future use; must be zero.
        public UInt16 AclSize; // Specifies the size, in bytes, of the ACL, including the ACL structure, all ACE structures, and any free space at the end of the ACL.
        public UInt16 AceCount; // Specifies the number of ACEs stored in the ACL.
        public UInt16 Sbz2; // Reserved for future use; must be zero.
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ACCESS_ALLOWED_DENIED_ACE {
        public ACE_HEADER Header;
        public UInt32 Mask;
        /// <summary>
        /// Marks where the SID starts; the full SID continues past this field, so the struct size
        /// is not the ACE size.
        /// </summary>
        public UInt32 SidStart;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ACE_HEADER {
        public byte AceType;
        public byte AceFlags;
        /// <summary>
        /// Size in bytes of the whole ACE, including the SID that follows.
        /// </summary>
        public UInt16 AceSize;
    }

    /// <summary>
    /// ACE types and flags, with WinNT.h's values.
    /// </summary>
    public enum AceType : byte {
        ACCESS_ALLOWED_ACE_TYPE = 0,
    }

    [Flags]
    public enum AceFlags : byte {
        OBJECT_INHERIT_ACE = 1,
        CONTAINER_INHERIT_ACE = 2,
    }
}
