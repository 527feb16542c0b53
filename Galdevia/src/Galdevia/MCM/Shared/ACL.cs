/*
 * Rewrites the discretionary access control list (DACL) of a file-system path through Win32
 * security calls. The constructor reads the path's current DACL and its security descriptor into
 * unmanaged memory. addFullAccessAllowedACE builds a new DACL in memory it allocates, dropping
 * existing allow or deny entries for the given SID and adding an inheritable full-access entry for
 * it. Apply writes the current DACL back to the path, and Dispose frees the unmanaged memory, so
 * calls go constructor, any number of additions, Apply, then Dispose.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace Galdevia.MCM.Shared
                           {
    /// <summary>
    /// Edits the access control list of a folder
    /// </summary>
    public class ACL : IDisposable
                            {
        public const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// Selects only the DACL part of a security descriptor for the get and set calls.
        /// </summary>
        public const uint DACL_SECURITY_INFORMATION = 4;
        
        public const uint SE_FILE_OBJECT = 1;

        /// <summary>
        /// Points into the descriptor returned by GetNamedSecurityInfo until the first addition,
        /// then at a buffer this class allocated, as _aclPtrAlloc records.
        /// </summary>
        private IntPtr _aclPtr = IntPtr.Zero;
        
        private bool _aclPtrAlloc = false;
        
        /// <summary>
        /// Owns the memory that holds the DACL read by the constructor; it is freed in Dispose.
        /// </summary>
        private IntPtr _fileDescPtr = IntPtr.Zero;
        
        private string _folderName = string.Empty;

        [DllImport("Advapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
        public static extern int GetNamedSecurityInfo(string pObjectName, uint ObjectType,
           uint SecurityInfo, out IntPtr ppsidOwner, out IntPtr ppsidGroup,
            out IntPtr ppDacl, out IntPtr ppSacl, out IntPtr ppSecurityDescriptor);

        [DllImport("Advapi32.dll", SetLastError=true, CharSet=CharSet.Auto)]
        public static extern int SetNamedSecurityInfo(string pObjectName, uint ObjectType,
           uint SecurityInfo, IntPtr psidOwner, IntPtr psidGroup,
            IntPtr pDacl, IntPtr pSacl);
            
        [DllImport("Advapi32.dll", SetLastError=true)]
        public static extern int IsValidSid(IntPtr pSid);
        
        [DllImport("Advapi32.dll", SetLastError=true)]
        public static extern uint GetLengthSid(IntPtr pSid);

        public ACL(string folderName)
                            {
            IntPtr nullPtr = IntPtr.Zero;
						
		    _folderName = folderName;
			
			// Owner, group and SACL are not requested, so all three discarded out values go into
			// one local.
			int ret = GetNamedSecurityInfo(folderName, SE_FILE_OBJECT,
                 DACL_SECURITY_INFORMATION, out nullPtr, out nullPtr, out _aclPtr,
                 out nullPtr, out _fileDescPtr);
            // A nonzero result is a Win32 error code, which is shown in the exception message.
            if (ret != 0)
                throw new Exception("Can not get the file descriptor. (" + ret + ")");
        }
			
        /// <summary>
        /// Reads whatever _aclPtr currently holds, so successive calls accumulate, each one
        /// building on the previous result.
        /// </summary>
        public void addFullAccessAllowedACE(byte[] sid)
                            {
            // get the current dacl
            ACL_HEADER aclCur = (ACL_HEADER) Marshal.PtrToStructure(_aclPtr, typeof(ACL_HEADER));

            // construct the new dacl
            ACL_HEADER aclNew = new ACL_HEADER();
            aclNew.AceCount = 0;
            // Starts at the header size; each copied or inserted ACE then adds its own AceSize.
            aclNew.AclSize = (ushort) Marshal.SizeOf(typeof(ACL_HEADER));
            aclNew.AclRevision = aclCur.AclRevision;
            aclNew.Sbz1 = aclCur.Sbz1;
            aclNew.Sbz2 = aclCur.Sbz2;

            // The buffer holds the current ACL plus one new ACE, which is enough because existing
            // entries are only copied or dropped and just one entry is added.
            IntPtr aclPtrNew =
                Marshal.AllocHGlobal(aclCur.AclSize + Marshal.SizeOf(typeof(ACCESS_ALLOWED_DENIED_ACE)) + sid.Length - 2);

            // In both lists the ACEs follow the header directly.
            IntPtr curAcePtr = new IntPtr(_aclPtr.ToInt64() + Marshal.SizeOf(typeof(ACL_HEADER)));
            IntPtr newAcePtr = new IntPtr(aclPtrNew.ToInt64() + Marshal.SizeOf(typeof(ACL_HEADER)));

            // create the new ace (full access for the SID)
            ACCESS_ALLOWED_DENIED_ACE newAce = new ACCESS_ALLOWED_DENIED_ACE();
            newAce.Header.AceType = (byte) AceType.ACCESS_ALLOWED_ACE_TYPE;
            // The inherit flags make subfolders and files under the path receive the entry as
            // well.
            newAce.Header.AceFlags = (byte) AceFlags.CONTAINER_INHERIT_ACE | (byte) AceFlags.OBJECT_INHERIT_ACE;
            newAce.Header.AceSize = (ushort) (Marshal.SizeOf(typeof(ACCESS_ALLOWED_DENIED_ACE)) + sid.Length - 2);
            // This is the FILE_ALL_ACCESS mask.
            newAce.Mask = 0x1F01FF; // ref. WinNT.h

            bool isNewAceAdded = false;

            // iterate the acl
            for (int i = 0; i < aclCur.AceCount; i++)
                            {
                // get the ace
                ACE_HEADER aceCur = (ACE_HEADER) Marshal.PtrToStructure(curAcePtr, typeof(ACE_HEADER));

                // copy it over - save bits by copying teh object directly
                byte[] aceBytes = new byte[aceCur.AceSize];
                Marshal.Copy(curAcePtr, aceBytes, 0, aceCur.AceSize);

                bool isSidEqual = false; // assume they are not

                // put the new ace in front of the first access allowed ace
                if (!isNewAceAdded && aceCur.AceType == (byte) AceType.ACCESS_ALLOWED_ACE_TYPE)
                {
                    // Windows orders deny entries before allow entries, so inserting before the
                    // first allow entry keeps any leading deny entries ahead of the new one.
                    Marshal.StructureToPtr(newAce, newAcePtr, true);

                    IntPtr sidStart = new IntPtr(newAcePtr.ToInt64() +
                        (int) Marshal.OffsetOf(typeof(ACCESS_ALLOWED_DENIED_ACE), "SidStart"));

                    for (int j = 0; j < sid.Length; j++)
                        Marshal.WriteByte(new IntPtr(sidStart.ToInt64() + j), sid[j]);

                    aclNew.AceCount++;

                    aclNew.AclSize += newAce.Header.AceSize;

                    // Moves the write position past the new ACE so the current entry is copied
                    // after it.
                    newAcePtr = new IntPtr(newAcePtr.ToInt64() + newAce.Header.AceSize);

                    isNewAceAdded = true;
                }

                // if it's an access allowed or denied ace, get the sid
                if (aceCur.AceType <= 1)
								{
									// Type 0 is access-allowed and type 1 is access-denied; only
									// these are read with a SID at SidStart and compared here.
									ACCESS_ALLOWED_DENIED_ACE ace = (ACCESS_ALLOWED_DENIED_ACE) 
										Marshal.PtrToStructure(curAcePtr, typeof(ACCESS_ALLOWED_DENIED_ACE));
									
									IntPtr curSidPtr =
										new IntPtr(curAcePtr.ToInt64() + (int) Marshal.OffsetOf(typeof(ACCESS_ALLOWED_DENIED_ACE), "SidStart"));
									
									// An invalid SID leaves isSidEqual false, so that entry is
									// copied unchanged.
									if (Convert.ToBoolean(IsValidSid(curSidPtr)))
									{
										uint length = GetLengthSid(curSidPtr);
										
										byte[] curSid = new byte[(int) length];
										Marshal.Copy(curSidPtr, curSid, 0, (int)length);
		                
										isSidEqual = IsSidEqual(sid, curSid);
									}
									
								}

                // A matching allow or deny entry is dropped, so the new entry replaces it. For
                // example, [deny X, allow Y, allow X] with sid X becomes [new X, allow Y].
                if (!isSidEqual) // copy the cur ace to the new location
                {
                    for (int j = 0; j < aceCur.AceSize; j++)
                        Marshal.WriteByte(new IntPtr(newAcePtr.ToInt64() + j), aceBytes[j]);

                    aclNew.AceCount++;

                    aclNew.AclSize += aceCur.AceSize;

                    newAcePtr = new IntPtr(newAcePtr.ToInt64() + aceCur.AceSize);
                }

                // The read position always advances by the entry's own size, whether or not the
                // entry was copied.
                curAcePtr = new IntPtr(curAcePtr.ToInt64() + aceCur.AceSize);
            }

            // add the new ace only if still pending
            if (!isNewAceAdded)
            {
                // No access-allowed entry was found, so the new one goes last.
                Marshal.StructureToPtr(newAce, newAcePtr, true);

                IntPtr sidStart = new IntPtr(newAcePtr.ToInt64() +
                    (int) Marshal.OffsetOf(typeof(ACCESS_ALLOWED_DENIED_ACE), "SidStart"));

								for (int i = 0; i < sid.Length; i++)
						            Marshal.WriteByte(new IntPtr(sidStart.ToInt64() + i), sid[i]);

                aclNew.AceCount++;

                aclNew.AclSize += newAce.Header.AceSize;

                newAcePtr = new IntPtr(newAcePtr.ToInt64() + newAce.Header.AceSize);
            }
            // The header is written last, once AceCount and AclSize are final.
            Marshal.StructureToPtr(aclNew, aclPtrNew, true);

            // Only a buffer from an earlier call is freed here; the first DACL belongs to the
            // descriptor.
            if (_aclPtrAlloc)
                            {
                Marshal.FreeHGlobal(_aclPtr);
            }
						
            _aclPtr = aclPtrNew;

            _aclPtrAlloc = true;
        }

        public bool IsSidEqual(byte[] sid1, byte[] sid2)
                            {
            // Null input or differing lengths give false before any bytes are compared.
            if (sid1 == null || sid2 == null || sid1.Length != sid2.Length)
                return false;

            for (int i = 0; i < sid1.Length; i++)
                            {
                if (sid1[i] != sid2[i])
                    return false;
                            }

            return true;
                            }

        /// <summary>
        /// Without any prior additions, this writes back the DACL exactly as it was read.
        /// </summary>
        public void Apply()
        {
			IntPtr nullPtr = IntPtr.Zero;
			
		int ret = SetNamedSecurityInfo(_folderName, SE_FILE_OBJECT,
                               DACL_SECURITY_INFORMATION,
                    nullPtr, nullPtr, _aclPtr, nullPtr);

            // Failure throws a Win32Exception that carries the error code.
            if (ret != 0)
							throw new Win32Exception(ret);
        }

				/// <summary>
				/// Frees the allocated DACL, if there is one, and then the descriptor.
				/// </summary>
				public void Dispose()
				{
            if (_aclPtrAlloc)
                Marshal.FreeHGlobal(_aclPtr);

						Marshal.FreeHGlobal(_fileDescPtr);
			}
    }
}
