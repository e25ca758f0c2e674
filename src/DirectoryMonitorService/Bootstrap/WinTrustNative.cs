using System;

namespace DirectoryMonitor.Bootstrap
{
internal sealed class WinTrustNative
{
	public const string GenericVerifyActionGuid = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";

	[global::System.Runtime.InteropServices.DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
	private static extern global::DirectoryMonitor.Bootstrap.WinTrustNative.TrustResult WinVerifyTrust([global::System.Runtime.InteropServices.In] global::System.IntPtr windowHandle, [global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPStruct)] global::System.Guid actionId, [global::System.Runtime.InteropServices.In] global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustData data);

	public static readonly global::System.IntPtr InvalidHandleValue = new global::System.IntPtr(IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(0));

	public static global::DirectoryMonitor.Bootstrap.WinTrustNative.TrustResult VerifyFileTrust(string filePath)
	{
		return EmptyMarker.Default(filePath);
	}

	[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
	private sealed class WinTrustData
	{
		public WinTrustData(string filePath)
		{
			this.structSize = (uint)global::System.Runtime.InteropServices.Marshal.SizeOf(typeof(global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustData));
			this.policyCallbackData = global::System.IntPtr.Zero;
			this.sipClientData = global::System.IntPtr.Zero;
			this.uiChoice = (global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustUIChoice)IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(628);
			this.unionChoice = (global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustChoice)IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(632);
			this.stateData = global::System.IntPtr.Zero;
			this.provFlags = (global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustDataFlags)IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(636);
			if (global::System.Environment.OSVersion.Version.Major > IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(640) || (global::System.Environment.OSVersion.Version.Major == IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(644) && global::System.Environment.OSVersion.Version.Minor > IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(648)) || (global::System.Environment.OSVersion.Version.Major == IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(652) && global::System.Environment.OSVersion.Version.Minor == IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(656) && !string.IsNullOrEmpty(global::System.Environment.OSVersion.ServicePack)))
			{
				this.provFlags = (global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustDataFlags)((int)this.provFlags | IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(660));
			}
			global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustData.WinTrustFileInfo fileInfo = new global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustData.WinTrustFileInfo(filePath);
			this.fileInfoPtr = global::System.Runtime.InteropServices.Marshal.AllocCoTaskMem(global::System.Runtime.InteropServices.Marshal.SizeOf(typeof(global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustData.WinTrustFileInfo)));
			global::System.Runtime.InteropServices.Marshal.StructureToPtr(fileInfo, this.fileInfoPtr, IntConstants.c5ad213fb3bbdfabda989b5ca942ca41c(664) != 0);
			global::System.GC.SuppressFinalize(fileInfo);
		}

		~WinTrustData()
		{
			global::System.Runtime.InteropServices.Marshal.FreeCoTaskMem(global::System.Runtime.InteropServices.Marshal.ReadIntPtr(this.fileInfoPtr, global::System.Runtime.InteropServices.Marshal.OffsetOf(typeof(global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustData.WinTrustFileInfo), "filePathPtr").ToInt32()));
			global::System.Runtime.InteropServices.Marshal.FreeCoTaskMem(this.fileInfoPtr);
		}

		private uint structSize;

		private global::System.IntPtr policyCallbackData;

		private global::System.IntPtr sipClientData;

		private global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustUIChoice uiChoice;

		private global::DirectoryMonitor.Bootstrap.WinTrustNative.RevocationChecks revocationChecks;

		private global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustChoice unionChoice;

		private global::System.IntPtr fileInfoPtr;

		private global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustStateAction stateAction;

		private global::System.IntPtr stateData;

		private string urlReference;

		private global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustDataFlags provFlags;

		private global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustUIContext uiContext;

		[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
		private sealed class WinTrustFileInfo
		{
			public WinTrustFileInfo(string filePath)
			{
				this.filePathPtr = global::System.Runtime.InteropServices.Marshal.StringToCoTaskMemAuto(filePath);
			}

			~WinTrustFileInfo()
			{
				global::System.Runtime.InteropServices.Marshal.FreeCoTaskMem(this.filePathPtr);
			}

			private uint structSize = (uint)global::System.Runtime.InteropServices.Marshal.SizeOf(typeof(global::DirectoryMonitor.Bootstrap.WinTrustNative.WinTrustData.WinTrustFileInfo));

			private global::System.IntPtr filePathPtr;

			private global::System.IntPtr fileHandle = global::System.IntPtr.Zero;

			private global::System.IntPtr knownSubject = global::System.IntPtr.Zero;
		}
	}

	[global::System.Flags]
	private enum WinTrustDataFlags : uint
	{
		UseIe4Trust = 1u,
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
		CatalogChoice,
		BlobChoice,
		SignerChoice,
		CertChoice
	}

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
