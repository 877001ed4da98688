/*
 * Base for disposable types: Interlocked makes derived cleanup run at most once, whether it is
 * called explicitly or from the finalizer.
 */
using System;
using System.Threading;

namespace Ixrodor
{
	/// <summary>
	/// Disposeパターンだけじゃないか
	/// </summary>
	public abstract class DisposableImpl : IDisposable
	{
		private int disposing;

		/// <summary>
		/// 派生クラスで解放処理を行います
		/// </summary>
		protected abstract void DisposeImpl();

		/// <summary>
		/// デストラクタ
		/// </summary>
		~DisposableImpl()
		{
			Dispose();
		}

		/// <summary>
		/// すでに破棄されているか
		/// </summary>
		public bool Disposed { get { return Thread.VolatileRead(ref disposing) != 0; } }

		/// <summary>
		/// 外部からの解放
		/// </summary>
		public void Dispose()
		{
			// If DisposeImpl throws, finalization is not suppressed, but the flag is already 1, so
			// the finalizer does not retry.
			if (Interlocked.CompareExchange(ref disposing, 1, 0) == 0)
			{
				try
				{
					DisposeImpl();

					GC.SuppressFinalize(this);
				}
				catch (Exception ex)
				{
                    Console.WriteLine("Dispose Failed: {0} ({1})", ex.Message ,this.GetType().FullName);
				}
			}
		}
	}
}
