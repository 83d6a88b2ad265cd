/*
 * Base for USB phone drivers, built on the UsbSync lock and synchronization. StartAsync stops any
 * running session, stores the device info and starts synchronization. It then resets the labels,
 * runs the subclass InitAsync and hands the subclass ProcessAsync task to the shared Jobs. The
 * missed-call count and online status are changed under the base lock and set m_isIconsUpdated,
 * which marks the icons for redraw. Subclasses report hardware input through OnButtonPressed and
 * OnStateChanged, which raise the public events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;

namespace GalteVan.Communicator.BusinessLogic.UsbPhones
{
	/// <summary>
	///     Base class to communicate with usb phone
	/// </summary>
	public abstract class UsbPhone : UsbSync
	{
		/// <summary>
		/// Receives the ProcessAsync task that each successful start registers.
		/// </summary>
		protected readonly Jobs m_jobs;
		/// <summary>
		/// Both values are written only while the lock from LockAsync is held.
		/// </summary>
		protected int           m_countMissedCalls;
		protected bool          m_isOnline;
		
		public UsbPhone(Jobs jobs, ILogger logger) : base(logger)
		{
			m_jobs  = jobs;
		}
		public event EventHandler<UsbPhoneButtonPressedEventArgs> ButtonPressed;
		public event EventHandler<UsbPhoneStateChangedEventArgs>  StateChanged;
		/// <summary>
		///     Usb phone info
		/// </summary>
		public UsbPhoneInfo Info { get; private set; }
		/// <summary>
		///     Start communication with usb phone
		/// </summary>
		public async Task<bool> StartAsync(UsbPhoneInfo info, CancellationToken cancellationToken)
		{
			try
			{
				// Stop running session before start
				Stop();
				Info = info;
				m_logger?.LogInformation($"[USB phone '{Info.Name}', {Info.ContainerId}] starting...");
				// Start synchronization
				if (!SyncStart(cancellationToken))
				{
					m_logger?.LogError($"[USB phone '{Info.Name}', {Info.ContainerId}] failed to init synchronization");
					return false;
				}
				// Set default labels
				m_labelSignIn      = "Sign in to";
				m_labelMissedCalls = "Missed calls";
				// Start connect and init device
				if (!await InitAsync().ConfigureAwait(false))
				{
					m_logger?.LogError($"[USB phone '{Info.Name}', {Info.ContainerId}] failed to init");
					return false;
				}
				// Start process
				m_jobs.Add("UsbPhone.ProcessAsync", ProcessAsync());
				return true;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"[USB phone '{Info.Name}', {Info.ContainerId}] start error");
			}
			return false;
		}
		/// <summary>
		///     Stop communication with usb phone
		/// </summary>
		public void Stop()
		{
			try
			{
				// Check synchronization not started 
				if (IsSyncStopped)
					return;
				// Stop syncronization
				if (SyncStop())
					m_logger?.LogInformation($"[USB phone '{Info.Name}', {Info.ContainerId}] stopping...");
				else
					m_logger?.LogError($"[USB phone '{Info.Name}', {Info.ContainerId}] failed to stop synchronization");
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"[USB phone '{Info.Name}', {Info.ContainerId}] stop error");
			}
		}
		/// <summary>
		///     Set count missed calls
		/// </summary>
		public async Task SetMissedCallsAsync(int count)
		{
			// If the lock cannot be taken, the new value is dropped without any error.
			if (!await LockAsync().ConfigureAwait(false))
				return;
			// Compare new value
			if (m_countMissedCalls != count)
			{
				m_countMissedCalls = count;
				m_isIconsUpdated   = true;
			}
			Unlock();
		}
		/// <summary>
		///     Set online status
		/// </summary>
		public async Task SetOnlineAsync(bool isOnline)
		{
			if (!await LockAsync().ConfigureAwait(false))
				return;
			// Unlike the missed-call count, online status flags a redraw even when the value is
			// unchanged.
			m_isOnline       = isOnline;
			m_isIconsUpdated = true;
			Unlock();
		}

		protected abstract Task<bool> InitAsync();
		protected abstract Task ProcessAsync();
		protected abstract void Shutdown();
		
		protected virtual void OnButtonPressed(UsbPhoneButton button)
		{
			// Unknown buttons are filtered out, so subscribers only receive buttons that were
			// recognized.
			if (button == UsbPhoneButton.Unknown)
				return;
			m_logger?.LogInformation($"[USB phone '{Info.Name}'] pressed button '{button}'"); 
			ButtonPressed?.Invoke(this, new UsbPhoneButtonPressedEventArgs { Button = button });
		}
		protected virtual void OnStateChanged(UsbPhoneState state)
		{
			m_logger?.LogInformation($"[USB phone '{Info.Name}', {Info.ContainerId}] {(state == UsbPhoneState.Started ? "started" : "stopped")}");
			StateChanged?.Invoke(this, new UsbPhoneStateChangedEventArgs { State = state });
		}
		
		/// <summary>
		/// Combines two bytes with b1 as the low byte, so b1 = 0x34 and b2 = 0x12 give 0x1234.
		/// </summary>
		protected static ushort MakeUShort(byte b1, byte b2, ILogger logger)
		{
			try
			{
				return (ushort)((b2 << 8) + b1);
			}
			catch (Exception ex)
			{
				logger?.LogError(ex, "Failed to make ushort in usb phone");
			}
			return 0;
		}

		public abstract Task<bool> SwitchScreenToHomeAsync(string title = null, string status = null);
		public abstract Task<bool> SwitchScreenToOutgoingCallAsync(string title = null, string status = null);
		public abstract Task<bool> SwitchScreenToIncomingCallAsync(string title = null, string status = null);
		public abstract Task<bool> SwitchScreenToCallAsync(string title = null, string status = null);
		public abstract Task<bool> SwitchScreenToHoldCallAsync(string title = null);
		public abstract Task<bool> SwitchScreenToEndCallAsync(string title = null);
		
		/// <summary>
		/// Starts true, so the icons count as pending before any setter has run.
		/// </summary>
		protected bool   m_isIconsUpdated       = true;
		/// <summary>
		/// StartAsync resets the sign-in and missed-call labels on every start, but it never resets
		/// the program name.
		/// </summary>
		protected string m_labelProgramName     = "GalteVan Communicator";
		protected string m_labelMissedCalls     = "Missed calls";
		protected string m_labelSignIn          = "Sign in to";
	}
}
