/*
 * Provides HKLM and HCUR as shared RegistryBase instances over the default registry view of their
 * hive. Each also exposes X86 and X64 objects that open the same hive through the 32-bit or the
 * 64-bit view.
 */
using Microsoft.Win32;

namespace BelreNia.DMCore.Utilities
{
	public static class RegistryEx
	{
		public static RegistryAuthority HKLM { get; } = new LocalMachine();
        public static RegistryAuthority HCUR { get; } = new CurrentUser();
	}

	public abstract class RegistryAuthority : RegistryBase
	{
		public RegistryBit X86 { get; private set; }
		public RegistryBit X64 { get; private set; }

		public RegistryAuthority()
		{
			// GetRegistryHive is virtual and is called from this constructor, so the subclass
			// override already applies: LocalMachine builds both views on its own hive, and
			// ClassesRoot is used only by a subclass that does not override it.
			X86 = new Registry32Bit(GetRegistryHive());
			X64 = new Registry64Bit(GetRegistryHive());
		}

		public virtual RegistryHive GetRegistryHive()
		{
			return RegistryHive.ClassesRoot;
		}

		public override bool IsExist(string root)
		{
			// True if the path opens in either view.
			return X86.IsExist(root) || X64.IsExist(root);
		}
	}

	public class LocalMachine : RegistryAuthority
	{
		public override RegistryKey GetKey(bool bOpen = false)
		{
			return Registry.LocalMachine;
		}

		public override RegistryHive GetRegistryHive()
		{
			return RegistryHive.LocalMachine;
		}
	}

	public class CurrentUser : RegistryAuthority
	{
		public override RegistryKey GetKey(bool bOpen = false)
		{
			return Registry.CurrentUser;
		}

		public override RegistryHive GetRegistryHive()
		{
			return RegistryHive.CurrentUser;
		}
	}


	public abstract class RegistryBit : RegistryBase
	{
		private RegistryHive regHive;
		private RegistryView regView;

		public RegistryBit(RegistryHive hive, RegistryView view)
		{
			regHive = hive;
			regView = view;
		}

		public override RegistryKey GetKey(bool bOpen = false)
		{
			// OpenBaseKey returns a new key on each call, while LocalMachine and CurrentUser
			// return the static Registry keys.
			return RegistryKey.OpenBaseKey(regHive, regView);
		}
	}

	public class Registry32Bit : RegistryBit
	{
		public Registry32Bit(RegistryHive hive) : base(hive, RegistryView.Registry32)
		{
		}
	}

	public class Registry64Bit : RegistryBit
	{
		public Registry64Bit(RegistryHive hive) : base(hive, RegistryView.Registry64)
		{
		}
	}
}
