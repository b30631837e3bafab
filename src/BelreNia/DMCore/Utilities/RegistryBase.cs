/*
 * Gives registry wrappers one set of read, write, copy and delete helpers over a root key supplied
 * by the abstract GetKey. Each method opens the subkey path named by root relative to that key,
 * performs one operation, closes the key it holds in a finally block, and turns any exception into
 * a null, false or empty result instead of throwing. Reads open the subkey read-only; Set opens it
 * writable and creates it if absent, and the delete methods open it writable.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelreNia.DMCore.Utilities
{
	public abstract class RegistryBase
	{
		#region 抽象接口
		/// <summary>
		/// 获取当前操作键值
		/// </summary>
		/// <returns></returns>
		public abstract RegistryKey GetKey(bool bOpen = false);
		#endregion

		#region GET
		/// <summary>
		/// 以object 形式返回当前键值
		/// </summary>
		public object Get(string root, string name)
		{
			// reg is reassigned to the subkey below, so the finally block closes the subkey; when
			// OpenSubKey returns null, nothing is closed.
			var reg = GetKey();
			try
			{
				if (reg == null)
					return null;
				reg = reg.OpenSubKey(root);
				if (reg != null)
					return reg.GetValue(name);
			}
			catch
			{
			}
			finally
			{
				if (reg != null)
					reg.Close();
			}
			return null;
		}

		/// <summary>
		/// 以字符形式返回当前键值
		/// </summary>
		/// <returns></returns>
		public string GetStr(string root, string name)
		{
			var reg = GetKey();
			try
			{
				if (reg == null)
					return string.Empty;
				reg = reg.OpenSubKey(root);
				if (reg != null)
				{
					// The as cast returns null for non-string kinds such as DWORD, so only string
					// values come back as text. A missing root key gives string.Empty, while a
					// missing subkey or value gives null.
					return reg.GetValue(name) as string;
				}
			}
			catch
			{
			}
			finally
			{
				if (reg != null)
					reg.Close();
			}
			return null;
		}

		public string[] GetStr(string root, string[] names)
		{
			List<string> list = null;
			var reg = GetKey();
			try
			{
				if (reg == null)
					return null;
				reg = reg.OpenSubKey(root);
				if (reg != null)
				{
					list = new List<string>();
					foreach (var v in names)
					{
						// Values are converted with ToString, so a DWORD comes back as its decimal
						// text; a missing value adds null at its position, which keeps the array
						// aligned with names.
						list.Add(reg.GetValue(v)?.ToString());
					}

					// The array is returned if at least one name was found: with names A and B and
					// only B present, the result is null followed by B's text, and with neither
					// present it is null.
					foreach (var str in list)
					{
						if (str != null)
						{
							return list.ToArray();
						}
					}
				}
			}
			catch
			{
			}
			finally
			{
				if (reg != null)
					reg.Close();
			}
			return null;
		}

		public string[] GetStr(string root, bool GetSubKeys = false)
		{
			var reg = GetKey();
			try
			{
				if (reg == null)
					return null;
				reg = reg.OpenSubKey(root);
				if (reg != null)
				{
					string[] entries = null;
					if (GetSubKeys)
					{
						entries = reg.GetSubKeyNames();
					}
					else
					{
						entries = reg.GetValueNames();
					}
					// A key with no entries of the requested kind comes back as null, not as an
					// empty array.
					if (entries != null && entries.Length > 0)
					{
						return entries;
					}
				}
			}
			catch
			{
			}
			finally
			{
				if (reg != null)
					reg.Close();
			}
			return null;
		}

		/// <summary>
		/// 查询key是否存在
		/// </summary>
		/// <param name="root"></param>
		/// <returns></returns>
		public virtual bool IsExist(string root)
		{
			var reg = GetKey();
			try
			{
				if (reg == null)
					return false;
				reg = reg.OpenSubKey(root);
				if (reg != null)
				{
					return true;
				}
			}
			catch
			{
			}
			finally
			{
				if (reg != null)
					reg.Close();
			}
			return false;
		}
		#endregion

		#region SET
		/// <summary>
		/// 设置
		/// </summary>
		/// <param name="root">路径</param>
		/// <param name="name">key 名称</param>
		/// <param name="value">值</param>
		public bool Set(string root, string name, string value, RegistryValueKind bType = RegistryValueKind.String)
		{
			// GetKey receives true for writes; the subkey is then opened writable and, if it does
			// not open, created along with any missing parent keys.
			var reg = GetKey(true);
			RegistryKey key = null;
			try
			{
				if (reg == null)
					return false;
				key = reg.OpenSubKey(root, true);
				if (key == null)
				{
					key = reg.CreateSubKey(root);
					if (key == null)
						return false;
				}
				key.SetValue(name, value, bType);
				return true;
			}
			catch
			{
			}
			finally
			{
				if (key != null)
					key.Close();
				if (reg != null)
					reg.Close();
			}
			return false;
		}

		public bool Set(string root, string[] names, string[] values, RegistryValueKind bType = RegistryValueKind.String)
		{
			var reg = GetKey(true);
			RegistryKey key = null;
			try
			{
				if (reg == null)
					return false;
				key = reg.OpenSubKey(root, true);
				if (key == null)
				{
					key = reg.CreateSubKey(root);
					if (key == null)
						return false;
				}
				// names drives the loop, so values must be at least as long; otherwise the index
				// error is caught and false is returned, with the earlier values already written.
				for (var i = 0; i < names.Length; i++)
				{
					if (values[i] != null)
					{
						// Written with the given kind, a plain string value by default.
						key.SetValue(names[i], values[i], bType);
					}
					else
					{
						// A null entry is written as an empty string of the default kind rather
						// than skipped, so every name exists after the call.
						key.SetValue(names[i], "");
					}
				}
				return true;
			}
			catch
			{
			}
			finally
			{
				if (key != null)
					key.Close();
				if (reg != null)
					reg.Close();
			}
			return false;
		}

		/// <summary>
		/// COPY指定KEY的内容到目标键值中
		/// </summary>
		/// <param name="strSource">源键值</param>
		/// <param name="names">不需要COPY的content,NULL 为全部COPY</param>
		/// <param name="strTarget">目标键值</param>
		/// <param name="regTarget">目标键值类型</param>
		/// <returns>成功</returns>
		public virtual bool Copy(string strSource, string strTarget, RegistryBase regTarget, string[] names = null)
		{
			// Copies only the string values of one key, unexpanded and with their kind. Subkeys and
			// non-string values are skipped, and names lists values to leave out (null copies all).
			// Each value opens the target separately through Set, and a failed write fails the copy.
			var reg = GetKey();
			try
			{
				if (reg == null)
					return false;
				reg = reg.OpenSubKey(strSource);
				if (reg == null)
					return false;

				var valueNames = reg.GetValueNames();
				var it = valueNames.GetEnumerator();
				while (it.MoveNext())
				{
					var sValue = reg.GetValue(it.Current.ToString(), null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
					if (sValue != null)
					{
						if (names != null)
						{
							var bFind = false;
							foreach (var v in names)
							{
								// Exclusion uses an exact, case-sensitive string comparison
								// against each value name.
								if (v == it.Current.ToString())
								{
									bFind = true;
									break;
								}
							}
							if (bFind)
							{
								continue;
							}
						}
						if (!regTarget.Set(strTarget, it.Current.ToString(), sValue, reg.GetValueKind(it.Current.ToString())))
							return false;
					}
				}
				return true;
			}
			catch
			{
				return false;
			}
			finally
			{
				if (reg != null)
					reg.Close();
			}
		}
		#endregion

		#region 删除
		/// <summary>
		/// 删除某个name
		/// </summary>
		/// <param name="root"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public bool Delete(string root, string name)
		{
			var reg = GetKey();
			try
			{
				if (reg == null)
					return false;
				reg = reg.OpenSubKey(root, true);
				if (reg != null)
				{
					// DeleteValue throws when the name is absent, which gives false; a missing
					// subkey at root, however, returns true without deleting anything.
					reg.DeleteValue(name);
				}
				return true;
			}
			catch
			{
			}
			finally
			{
				if (reg != null)
					reg.Close();
			}
			return false;
		}

		public bool DeleteSubKeyTree(string root, string name)
		{
			var reg = GetKey();
			try
			{
				if (reg == null)
					return false;
				reg = reg.OpenSubKey(root, true);
				if (reg != null)
				{
					// The same holds here: a missing subkey at root returns true, while a missing
					// subkey named by name throws and gives false.
					reg.DeleteSubKeyTree(name);
				}
				return true;
			}
			catch
			{
			}
			finally
			{
				if (reg != null)
					reg.Close();
			}
			return false;
		}
		#endregion
	}
}
