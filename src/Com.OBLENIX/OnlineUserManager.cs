using System;
using System.Collections;
using Microsoft.WindowsMediaServices.Interop;

namespace Com.OBLENIX
{
	/// <summary>
	/// 保存在线的播放器实例
	/// </summary>
	public class OnlineUserManager
	{
		// 在线播放器列表
		private static Hashtable onlineUsers;
		// 初始化引用计数
		private static int initCount;

		/// <summary>
		/// 类的构造函数
		/// </summary>
		private OnlineUserManager()
		{
		}

		/// <summary>
		/// 初始化在线播放器列表，此方法不是线程安全的
		/// </summary>
		public static void Init()
		{
			// Only the first Init creates the table; later calls only increase the reference
			// count.
			if(onlineUsers == null && initCount == 0)
			{
				onlineUsers = new Hashtable(100);
			}
			initCount++;
		}

		/// <summary>
		/// 回收在线播放器所占的资源
		/// </summary>
		public static void Destroy()
		{
			// The table is cleared only when the count returns to zero, so every Init needs
			// exactly one matching Destroy.
			initCount--;
			if(onlineUsers != null && initCount == 0)
			{
				OnlineUser user;
				lock(onlineUsers.SyncRoot)
				{
					foreach(DictionaryEntry entry in onlineUsers)
					{
						user = (OnlineUser)entry.Value;
						try
						{
							// Each abort is caught on its own, so one user's failure does not stop
							// cleanup of the others.
							user.AbortInnerCheck();
						}
						catch(Exception){}
						try
						{
							user.AbortOuterCheck();
						}
						catch(Exception){}
					}
					// 清除保存的用户信息
					onlineUsers.Clear();
					onlineUsers = null;
				}
			}
		}

		/// <summary>
		/// 添加新的播放器实例
		/// </summary>
		/// <param name="id">播放器实例的 PlayerID</param>
		/// <param name="user">播放器实例</param>
		public static void AddUser(int id, OnlineUser user)
		{
			// 只读一次列表，Destroy 可能在另一线程中将其置空
			Hashtable users = onlineUsers;
			if(users == null)
			{
				throw new Exception("在线用户列表未初始化");
			}
			
			lock(users.SyncRoot)
			{
				// A Hashtable returns null for a missing key, so a duplicate id is rejected rather
				// than overwritten.
				if(users[id] != null)
				{
					throw new Exception("在线用户列表中存在相同ID的用户");
				}
				users[id] = user;
			}
		}

		/// <summary>
		/// 查找指定的播放器实例
		/// </summary>
		/// <param name="id">播放器实例的 PlayerID</param>
		/// <returns>播放器实例</returns>
		public static OnlineUser FindUser(int id)
		{
			Hashtable users = onlineUsers;
			if(users == null)
			{
				return null;
			}

			OnlineUser user;
			lock(users.SyncRoot)
			{
				user = (OnlineUser)users[id];
			}
			
			return user;
		}

		/// <summary>
		/// 删除指定的播放器实例
		/// </summary>
		/// <param name="id">播放器实例的 PlayerID</param>
		public static void Remove(int id)
		{
			Hashtable users = onlineUsers;
			if(users != null)
			{
				lock(users.SyncRoot)
				{
					users.Remove(id);
				}
			}
		}
	}
}
