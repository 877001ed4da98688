/*
 * Gives subclasses a PropertyChanged event whose subscribe and unsubscribe are lock-free, plus a
 * FirePropertyChanged helper they call to raise it.
 */
using System.ComponentModel;
using System.Threading;

namespace Ixrodor
{
	/// <summary>
	/// PropertyChangedイベントをFireProertyChangedでコード化したもの
	/// </summary>
	public abstract class NotifyPropertyChangedImpl : INotifyPropertyChanged
	{
		private PropertyChangedEventHandler propertyChanged;
		public event PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				// Builds the combined delegate and installs it only if the field still holds the
				// delegate that was read; if another thread changed it meanwhile, it retries
				// against the new value.
				PropertyChangedEventHandler original, actual;
				actual = this.propertyChanged;
				do
				{
					original = actual;
					var desired = (PropertyChangedEventHandler)System.Delegate.Combine(original, value);
					actual = Interlocked.CompareExchange(ref this.propertyChanged, desired, original);
				}
				while (original != actual);
			}
			remove
			{
				PropertyChangedEventHandler original, actual;
				actual = this.propertyChanged;
				do
				{
					original = actual;
					// Same retry loop as add, but removes the handler.
					var desired = (PropertyChangedEventHandler)System.Delegate.Remove(original, value);
					actual = Interlocked.CompareExchange(ref this.propertyChanged, desired, original);
				}
				while (original != actual);
			}
		}

		/// <summary>
		/// PropertyChangedイベントを発行する
		/// </summary>
		/// <param name="name"></param>
		protected void FirePropertyChanged(string name)
		{
			if (propertyChanged != null)
			{
				// Sends this instance as the sender and the given name as the changed property.
				propertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
	}
}
