using System;
using System.Security.Principal;
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace ZaltaVex.OutlookConnectorTools.Tools
{
    /// <summary>Grants administrator rights.</summary>
    public sealed class AdministratorPrincipalPermission
    {
        /// <summary>Creates and initialises an instance of <see cref="PrincipalPermission"/> that
        /// should be used to test for administrative privilidges.</summary>
        public static PrincipalPermission CreatePermission()
        {
            // The Administrators group is looked up by its well-known SID and turned into a local
            // account name, so the check works on any system language.
            return new PrincipalPermission(null,
              new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,
                null).Translate(typeof(NTAccount)).Value);
        }
    }

    /// <summary>Allows the use of the AdministratorPermission as an attribute.</summary>
    [Serializable, AttributeUsage(AttributeTargets.Class | AttributeTargets.Method,AllowMultiple = true,Inherited = false)]
    [ComVisible(true)]
    public sealed class AdministratorPrincipalPermissionAttribute : CodeAccessSecurityAttribute
    {
        public AdministratorPrincipalPermissionAttribute(SecurityAction action) : base(action) { }

        /// <summary>
        /// Same demand as CreatePermission, usable as a declarative attribute.
        /// </summary>
        public override System.Security.IPermission CreatePermission()
        {
            return new PrincipalPermission(null,
              new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,
                null).Translate(typeof(NTAccount)).Value);
        }
    }
    /// <summary>Represents security permission.</summary>
    public static class Permissions
    {
		#region Unmanaged Code
        #region Enums

        /// <summary>Elevation type.</summary>
        /// <remarks><see href="http://msdn.microsoft.com/en-us/library/bb530410.aspx"/></remarks>
        private enum TokenElevationType
        {
            /// <summary>The mandatory integrity policy is absent.</summary>
            TokenElevationTypeDefault = 1,

            /// <summary>The process is running with elevated priveleges.</summary>
            TokenElevationTypeFull,

            /// <summary>The process is running with administrative rights without elevated privileges.</summary>
            TokenElevationTypeLimited
        }

        /// <summary>Token information class.</summary>
        /// <remarks><see href="http://www.pinvoke.net/default.aspx/advapi32/GetTokenInformation.html"/></remarks>
        private enum TokenInformationClass
        {
            /// <summary>The buffer receives a TOKEN_USER structure that contains the user account of the token.</summary>
            TokenUser = 1,

            /// <summary>The buffer receives a TOKEN_GROUPS structure that contains the group accounts associated with the token.</summary>
            TokenGroups,

            /// <summary>The buffer receives a TOKEN_PRIVILEGES structure that contains the privileges of the token.</summary>
            TokenPrivileges,

            /// <summary>The buffer receives a TOKEN_OWNER structure that contains the default owner security identifier (SID) for newly created objects.</summary>
            TokenOwner,

            /// <summary>The buffer receives a TOKEN_PRIMARY_GROUP structure that contains the default primary group SID for newly created objects.</summary>
            TokenPrimaryGroup,

            /// <summary>The buffer receives a TOKEN_DEFAULT_DACL structure that contains the default DACL for newly created objects.</summary>
            TokenDefaultDacl,

            /// <summary>The buffer receives a TOKEN_SOURCE structure that contains the source of the token. TOKEN_QUERY_SOURCE access is needed to retrieve this information.</summary>
            TokenSource,

            /// <summary>The buffer receives a TOKEN_TYPE value that indicates whether the token is a primary or impersonation token.</summary>
            TokenType,

            /// <summary>
            /// The buffer receives a SECURITY_IMPERSONATION_LEVEL value that indicates the impersonation level of the token.
            /// If the access token is not an impersonation token, the function fails.
            /// </summary>
            TokenImpersonationLevel,

            /// <summary>
            /// The buffer receives a TOKEN_STATISTICS structure that contains various token statistics.
            /// </summary>
            TokenStatistics,

            /// <summary>
            /// The buffer receives a TOKEN_GROUPS structure that contains the list of restricting SIDs in a restricted token.
            /// </summary>
            TokenRestrictedSids,

            /// <summary>
            /// The buffer receives a DWORD value that indicates the Terminal Services session identifier that is associated with the token.
            /// </summary>
            TokenSessionId,

            /// <summary>
            /// The buffer receives a TOKEN_GROUPS_AND_PRIVILEGES structure that contains the user SID, the group accounts,
            /// the restricted SIDs, and the authentication ID associated with the token.
            /// </summary>
            TokenGroupsAndPrivileges,

            /// <summary>
            /// Reserved.
            /// </summary>
            TokenSessionReference,

            /// <summary>
            /// The buffer receives a DWORD value that is nonzero if the token includes the SANDBOX_INERT flag.
            /// </summary>
            TokenSandBoxInert,

            /// <summary>
            /// Reserved.
            /// </summary>
            TokenAuditPolicy,

            /// <summary>
            /// The buffer receives a TOKEN_ORIGIN value.
            /// If the token resulted from a logon that used explicit credentials, such as via the
            /// <see href="http://msdn.microsoft.com/en-us/library/aa378184.aspx">
            /// WinLogon</see> function, then the TOKEN_ORIGIN structure will contain the ID of the.
            /// logon session that created it.
            /// If the token resulted from network authentication, then this value will be zero.
            /// </summary>
            TokenOrigin,

            /// <summary>
            /// The buffer receives a TOKEN_ELEVATION_TYPE value that specifies the elevation level of the token.
            /// </summary>
            TokenElevationType,

            /// <summary>
            /// The buffer receives a TOKEN_LINKED_TOKEN structure that contains a handle to another token that is linked to this token.
            /// </summary>
            TokenLinkedToken,

            /// <summary>
            /// The buffer receives a TOKEN_ELEVATION structure that specifies whether the token is elevated.
            /// </summary>
            TokenElevation,

            /// <summary>
            /// The buffer receives a DWORD value that is nonzero if the token has ever been filtered.
            /// </summary>
            TokenHasRestrictions,

            /// <summary>
            /// The buffer receives a TOKEN_ACCESS_INFORMATION structure that specifies security information contained in the token.
            /// </summary>
            TokenAccessInformation,

            /// <summary>
            /// The buffer receives a DWORD value that is nonzero if virtualization is allowed for the token.
            /// </summary>
            TokenVirtualizationAllowed,

            /// <summary>
            /// The buffer receives a DWORD value that is nonzero if virtualization is enabled for the token.
            /// </summary>
            TokenVirtualizationEnabled,

            /// <summary>
            /// The buffer receives a TOKEN_MANDATORY_LABEL structure that specifies the token's integrity level.
            /// </summary>
            TokenIntegrityLevel,

            /// <summary>
            /// The buffer receives a DWORD value that is nonzero if the token has the UIAccess flag set.
            /// </summary>
            TokenUiAccess,

            /// <summary>
            /// The buffer receives a TOKEN_MANDATORY_POLICY structure that specifies the token's mandatory integrity policy.
            /// </summary>
            TokenMandatoryPolicy,

            /// <summary>
            /// The buffer receives a TOKEN_GROUPS structure that specifies the token's logon SID.
            /// </summary>
            TokenLogonSid,

            /// <summary>
            /// The maximum value for this enumeration
            /// </summary>
            MaxTokenInfoClass
        }
        #endregion
        #region Methods
        
		/// <summary>
		/// Called with the elevation-type class, which fills a single 32-bit value.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern Boolean GetTokenInformation(IntPtr tokenHandle, TokenInformationClass tokenInformationClass, IntPtr tokenInformation, Int32 tokenInformationLength, out Int32 returnLength);
        #endregion
		#endregion
		#region Methods

		/// <summary>Gets a value indicating whether the current process is running elevated.</summary>
		/// <returns>See description.</returns>
        public static Boolean CheckAdministratorRightsElevation()
        {
            try {
                // Without the WindowsPrincipal policy, Demand would check an unauthenticated
                // principal and always fail.
                AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
                // Demand throws when the current token is not in Administrators. Under UAC a
                // filtered token is not, so success means the process is elevated.
                AdministratorPrincipalPermission.CreatePermission().Demand();
                // We are definately running elevated
				Zaltavex.GarviTra.Log.Logger.Write("Process is running elevated");
                return true;
            } catch (Exception ex) {
				Zaltavex.GarviTra.Log.Logger.WriteEx("Process is running non-elevated", ex);
                return false;
            }
        }
		/// <summary>Gets a value indicating whether the logged user is a mamber of administrative group.</summary>
		/// <returns>See description.</returns>
		public static Boolean LoggedUserIsAdministrator() {
			try {
				WindowsIdentity identity = WindowsIdentity.GetCurrent();
				if (identity != null) {
					if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) {
						return true;
					} else {
						return GetTokenInformation(identity);
					}
				}
			} catch (Exception exc) {
				Zaltavex.GarviTra.Log.Logger.WriteEx("Failed to find, whether logged-in user is member of admin group", exc);
			}

			return false;
		}

		/// <summary>Gets elevated token type.</summary>
		/// <returns>True, if the token represents user with administrative rights, otherwise false.</returns>
		private static Boolean GetTokenInformation(WindowsIdentity identity) {
			// Elevation types exist only on Windows NT 6 and later; older systems return false.
			if (Environment.OSVersion.Platform != PlatformID.Win32NT || Environment.OSVersion.Version.Major < 6) {
				return false;
			}

			#region Unmanaged Code
			// The buffer is sized for one 32-bit enum value.
			Int32 returnLength = Marshal.SizeOf(typeof(Int32));
			IntPtr pTokeninfo = Marshal.AllocHGlobal(returnLength);
			#endregion

			try {
				// Any failure, or an unknown value, leads to the false at the end.
				if (Permissions.GetTokenInformation(identity.Token, TokenInformationClass.TokenElevationType, pTokeninfo, returnLength, out returnLength)) {
					TokenElevationType eType = (TokenElevationType)Marshal.ReadInt32(pTokeninfo);
					switch(eType) {
						// User is member of admin group, but haven't got elevated token.
						case TokenElevationType.TokenElevationTypeLimited:
						// User is member of admin group and has elevated token, it happens, when UImanifest contains ELEVATION.
						case TokenElevationType.TokenElevationTypeFull:
							return true;

						// Not member of administrative group.
						case TokenElevationType.TokenElevationTypeDefault:
							return false;
					}
				}
			} catch(Exception exc) {
				Zaltavex.GarviTra.Log.Logger.WriteEx("Unable to read elevation type for given identity.", exc);
			} finally{
				if (pTokeninfo != IntPtr.Zero) {
					Marshal.FreeHGlobal(pTokeninfo);
				}
			}

			return false;
		}
		#endregion
	}
}
