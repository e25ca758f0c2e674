/*
 * Gives .NET code a way to call the Windows WinVerifyTrust API. It declares the native entry
 * point, a trust-data class whose file-info block holds the target path in unmanaged memory, and
 * the flag, choice, state and result enums those structures use. VerifyFileTrust passes the path
 * to EmptyMarker.Default and returns the TrustResult it gets back. WinTrustData copies its
 * file-info block into CoTaskMem when it is built, and its finalizer frees both the path string
 * and the block.
 */
using System;
using System.Runtime.InteropServices;

namespace DirectoryMonitor.Bootstrap
{
internal sealed class WinTrustNative
{
	public const string GenericVerifyActionGuid = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";

	/// <summary>
	/// WinVerifyTrust gets the GUID by reference and the class as a pointer to its sequential
	/// fields, so the field order in WinTrustData must match the native structure.
	/// </summary>
	[DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern TrustResult WinVerifyTrust([In] IntPtr windowHandle, [In] [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, [In] WinTrustData data);

	public static readonly IntPtr InvalidHandleValue = new IntPtr(IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(0));

	public static TrustResult VerifyFileTrust(string filePath)
	{
		// No WinTrustData is built here, and the result is whatever EmptyMarker.Default returns
		// for the path.
		return EmptyMarker.Default(filePath);
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private sealed class WinTrustData
	{
		public WinTrustData(string filePath)
		{
			// The native side reads this recorded marshalled size to find out which fields the
			// structure carries.
			this.structSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
			this.policyCallbackData = IntPtr.Zero;
			this.sipClientData = IntPtr.Zero;
			this.uiChoice = (WinTrustUIChoice)IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(628);
			this.unionChoice = (WinTrustChoice)IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(632);
			this.stateData = IntPtr.Zero;
			this.provFlags = (WinTrustDataFlags)IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(636);
			// The extra provider flag is added only when the major version is higher, or the major
			// matches with a higher minor, or both match and a service pack is present.
			if (Environment.OSVersion.Version.Major > IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(640) || (Environment.OSVersion.Version.Major == IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(644) && Environment.OSVersion.Version.Minor > IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(648)) || (Environment.OSVersion.Version.Major == IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(652) && Environment.OSVersion.Version.Minor == IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(656) && !string.IsNullOrEmpty(Environment.OSVersion.ServicePack)))
			{
				this.provFlags = (WinTrustDataFlags)((int)this.provFlags | IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(660));
			}
			WinTrustFileInfo fileInfo = new WinTrustFileInfo(filePath);
			this.fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
			Marshal.StructureToPtr(fileInfo, this.fileInfoPtr, IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(664) != 0);
			// Suppressing the managed file-info finalizer keeps the path string alive, since the
			// unmanaged copy still points to it, and ownership of the string passes to the
			// WinTrustData finalizer.
			GC.SuppressFinalize(fileInfo);
		}

		~WinTrustData()
		{
			// The path pointer is read back from the unmanaged copy and freed before the block
			// itself, because it can't be reached once the block is gone.
			Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(this.fileInfoPtr, Marshal.OffsetOf(typeof(WinTrustFileInfo), "filePathPtr").ToInt32()));
			Marshal.FreeCoTaskMem(this.fileInfoPtr);
		}

		private uint structSize;

		private IntPtr policyCallbackData;

		private IntPtr sipClientData;

		private WinTrustUIChoice uiChoice;

		/// <summary>
		/// revocationChecks, stateAction, urlReference and uiContext are never set, so they stay
		/// NoRevocationCheck, Ignore, null and Execute.
		/// </summary>
		private RevocationChecks revocationChecks;

		private WinTrustChoice unionChoice;

		private IntPtr fileInfoPtr;

		private WinTrustStateAction stateAction;

		private IntPtr stateData;

		private string urlReference;

		private WinTrustDataFlags provFlags;

		private WinTrustUIContext uiContext;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private sealed class WinTrustFileInfo
		{
			public WinTrustFileInfo(string filePath)
			{
				this.filePathPtr = Marshal.StringToCoTaskMemAuto(filePath);
			}

			~WinTrustFileInfo()
			{
				Marshal.FreeCoTaskMem(this.filePathPtr);
			}

			/// <summary>
			/// This is filled from the marshalled size before the constructor body runs.
			/// </summary>
			private uint structSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));

			private IntPtr filePathPtr;

			/// <summary>
			/// Leaving the handle and subject zero makes the native side work from the path alone.
			/// </summary>
			private IntPtr fileHandle = IntPtr.Zero;

			private IntPtr knownSubject = IntPtr.Zero;
		}
	}

	[Flags]
	private enum WinTrustDataFlags : uint
	{
		UseIe4Trust = 1u,
		/// <summary>
		/// This takes 2, after 1, so every member stays a single bit and can be combined with OR.
		/// </summary>
		NoIe4Chain,
		NoPolicyUsage = 4u,
		RevocationNoUi = 16u,
		CacheOnlyUrlRetrieval = 32u,
		LifetimeSigning = 64u,
		ForceRevocationCheck = 128u,
		DisableMd2Md4 = 256u,
		MuteUi = 512u,
		EnableCodeIntegrity = 1024u,
		CacheOnlyLocal = 2048u,
		ReservedFlag = 4096u,
		ExtendedFlag = 8192u
	}

	private enum WinTrustChoice : uint
	{
		FileChoice = 1u,
		/// <summary>
		/// The implicit values run from 2 through 5.
		/// </summary>
		CatalogChoice,
		BlobChoice,
		SignerChoice,
		CertChoice
	}

	/// <summary>
	/// The failure codes go beyond the int range, so the enum must be uint-backed.
	/// </summary>
	internal enum TrustResult : uint
	{
		Success,
		CertExpired = 2148204545u,
		CertValidityPeriodNesting = 2148204546u,
		CertRole = 2148204547u,
		CertPathLengthConstraint = 2148204548u,
		CertChaining = 2148204800u,
		CertCannotVerify = 2148204817u,
		CryptNotFound = 2148098064u,
		CertUntrustedTrust = 2148204801u,
		CertChainPolicyFailure = 2148204812u,
		CertRevoked = 2148204809u,
		CertRevocationFailure = 2148204810u
	}

	private enum WinTrustStateAction : uint
	{
		Ignore,
		Verify,
		Close,
		AutoCache,
		AutoCacheFlush
	}

	private enum WinTrustUIChoice : uint
	{
		AllUi = 1u,
		NoUi,
		NoUiOnBad,
		NoUiOnGood
	}

	private enum WinTrustUIContext : uint
	{
		Execute,
		Install
	}

	private enum RevocationChecks : uint
	{
		NoRevocationCheck,
		WholeChainRevocationCheck
	}
}
}
