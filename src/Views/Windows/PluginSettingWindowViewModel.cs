/*
 * Installs a chosen plugin on the selected devices. WorkCommand maps the choice to a PluginId,
 * then holds an async lock for the whole run, swaps in a fresh cancellation source, runs the
 * installs, and keeps CanClose false until they finish. CancelCommand, Dispose and the end of each
 * run all go through Cancel, which detaches and cancels the current source.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using JalveRen.Models;
using JalveRen.Utils;
using Nito.AsyncEx;

namespace JalveRen.Views.Windows
{
    public class PluginSettingWindowViewModel : NotificationBase, IDisposable
    {
        public ObservableCollection<DeviceViewModel> Devices { get; } = new ObservableCollection<DeviceViewModel>();

        /// <summary>
        /// Maps each supported plugin to its display name. PeopleCounter is the only entry.
        /// </summary>
        public Dictionary<AvailablePlugins, string> AvailablePluginsDictionary { get; } = new Dictionary<AvailablePlugins, string>
        {
            [AvailablePlugins.PeopleCounter] = "AXIS People Counter",
        };

        private AvailablePlugins _selectedPlugin;

        public AvailablePlugins SelectedPlugin
        {
            get
            {
                return _selectedPlugin;
            }
            set
            {
                if (_selectedPlugin != value)
                {
                    _selectedPlugin = value;

                    RaisePropertyChanged(nameof(SelectedPlugin));
                }
            }
        }

        public AsyncDelegateCommand WorkCommand { get; }

        public DelegateCommand CancelCommand { get; }

        public NotifyingProperty<bool> CanClose { get; }

        public NotifyingProperty<bool> CanCancel { get; }

        public NotifyingProperty<string> Text { get; }

        /// <summary>
        /// cancelLock guards tokenSource and CanCancel, so Cancel and a starting run never take the
        /// same source. asyncLock serialises whole runs, so a second WorkCommand waits for the
        /// first to finish.
        /// </summary>
        private readonly object cancelLock = new object();
        private readonly AsyncLock asyncLock = new AsyncLock();

        private CancellationTokenSource tokenSource;

        public PluginSettingWindowViewModel()
        {
            this.CanClose = new NotifyingProperty<bool>(true);
            this.CanCancel = new NotifyingProperty<bool>(false);
            this.Text = new NotifyingProperty<string>("インストールを開始できます");

            this.WorkCommand = new AsyncDelegateCommand(async _ =>
            {
                PluginId pluginId;
                // Any other plugin value reports that it is unsupported and returns before taking
                // the lock, leaving CanClose untouched.
                if (this.SelectedPlugin == AvailablePlugins.PeopleCounter)
                {
                    pluginId = PluginId.PeopleCounter;
                }
                else
                {
                    this.Text.Value = "非対応のプラグインです";

                    return ;
                }

                using (await this.asyncLock.LockAsync())
                {
                    CancellationTokenSource cts;

                    this.CanClose.Value = false;

                    this.Text.Value = "インストール中";

                    CancellationTokenSource oldTokenSource;
                    lock (cancelLock)
                    {
                        oldTokenSource = this.tokenSource;

                        cts = new CancellationTokenSource();
                        this.tokenSource = cts;
                        this.CanCancel.Value = true;
                    }

                    // The old source is cancelled outside cancelLock, so callbacks registered on
                    // its token do not run while the lock is held.
                    if (oldTokenSource != null)
                    {
                        oldTokenSource.Cancel();
                        oldTokenSource.Dispose();
                    }

                    // Only devices whose IsSelected is true at this moment are installed. The same
                    // token goes to each install and to ForEachAsync, so CancelCommand reaches
                    // both.
                    await this.Devices.Where(x => x.IsSelected.Value).ForEachAsync(
                        async x => await x.InstallApplicationAsync(null, cts.Token, pluginId), 4, cts.Token, true);

                    // Detaches and disposes this run's source and turns CanCancel off once the
                    // installs have returned.
                    this.Cancel();

                    this.Text.Value = "全ての処理が完了しました";
                    this.CanClose.Value = true;
                }
            });

            this.CancelCommand = new DelegateCommand(() =>
            {
                this.Cancel();
            });
        }

        /// <summary>
        /// Takes and clears the source inside the lock, then cancels and disposes it outside. A
        /// repeated call finds null and does nothing, so Dispose after a finished run has no
        /// effect.
        /// </summary>
        private void Cancel()
        {
            CancellationTokenSource ts;

            lock (this.cancelLock)
            {
                ts = this.tokenSource;

                this.tokenSource = null;
                this.CanCancel.Value = false;
            }

            if (ts != null)
            {
                ts.Cancel();
                ts.Dispose();
            }
        }

        public void SetDevices(IEnumerable<Device> devices)
        {
            this.Devices.Clear();

            // Replaces the whole list and skips null entries. Each device gets a new
            // DeviceViewModel, so earlier selections are lost.
            devices.Where(x => x != null).ForEach(x => this.Devices.Add(new DeviceViewModel(x)));
        }

        public void Dispose()
        {
            this.Cancel();
        }
    }
}
