/*
 * Gives the device parameter page of the settings screen a set of bindable commands. Each command
 * writes one fixed value to a setting on the device that owns a tool. Every command is built on
 * first read and cached, and it sends its write through Request to SettingVm.RequestAsync, so
 * SettingVm must be set before any command runs. The factory reset goes through the same
 * RequestAsync, closes the sessions of devices that answered, then spends a few seconds reopening
 * them. The tool members of ISettingViewModel are fixed, since this page acts on the device rather
 * than on a tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Beldebex.Machine;
using Beldebex.Machine.Tools;
using Beldebex.Machine.Settings;
using Beldebex.Language;
using System.Threading.Tasks;
using Microsoft.Win32;
using Beldebex.Communication.Protocol.Modbus;
using Beldebex.Communication.Sessions;

namespace BraroTia.ViewModel.Settings
{
    public class DeviceParameterSettingViewModel : ViewModelBase,ISettingViewModel
    {
        private IDevice _Device;

        /// <summary>
        /// Backing fields for the lazily built commands. Their numbering does not follow property
        /// order: _Cmd8 and _Cmd9 belong to the UI page commands, and _Cmd5 to _Cmd7 to sound and
        /// reset.
        /// </summary>
        private RelayCommand _Cmd1, _Cmd2, _Cmd3, _Cmd4,_Cmd8,_Cmd9,_Cmd5,_Cmd6,_Cmd7;

        public SettingGroupType GroupType
        {
            get
            {
                return SettingGroupType.Parameter;
            }
        }

        public ToolType ToolType
        {
            get
            {
                return ToolType.Unknow;
            }
        }

        /// <summary>
        /// Both tool properties always return null and their setters drop the value, so this page
        /// never holds a tool.
        /// </summary>
        public ITool InputTool
        {
            get
            {
                return null;
            }
            set
            {

            }
        }

        public ITool Tool
        {
            get
            {
                return null;
            }
            set
            {

            }
        }

        public SettingViewModel SettingVm { get; set; }

        public IDevice Device
        {
            get
            {
                return this._Device;
            }
            set
            {
                this._Device = value;
                RaisePropertyChanged("Device");
            }
        }

        public RelayCommand SetChineseLanguageCommand
        {
            get
            {
                // The ?? keeps one command instance per property, so every read of the binding
                // gets the same object.
                return _Cmd1 ??
                    (_Cmd1 = new RelayCommand(() =>
                    {
                        Request(async (t) =>
                        {
                            // Chinese is written as 0 and English as 1; the tool t is supplied by
                            // SettingVm.RequestAsync.
                            return await t.OnwerDevice.Language.WriteAsync(0);
                        });
                    }));
            }
        }

        public RelayCommand SetEnglishLanguageCommand
        {
            get
            {
                return _Cmd2 ??
                    (_Cmd2 = new RelayCommand(() =>
                    {
                        Request(async (t) =>
                        {
                            return await t.OnwerDevice.Language.WriteAsync(1);
                        });
                    }));
            }
        }

        public RelayCommand SetTempUnitCCommand
        {
            get
            {
                return _Cmd3 ??
                    (_Cmd3 = new RelayCommand(() =>
                    {
                        Request(async (t) =>
                        {
                            // Celsius is written as 0 and Fahrenheit as 1.
                            return await t.OnwerDevice.Unit.WriteAsync(0);
                        });
                    }));
            }
        }

        public RelayCommand SetTempUnitFCommand
        {
            get
            {
                return _Cmd4 ??
                    (_Cmd4 = new RelayCommand(() =>
                    {
                        Request(async (t) =>
                        {
                            return await t.OnwerDevice.Unit.WriteAsync(1);
                        });
                    }));
            }
        }
        

        public RelayCommand SetTextUiPageCommand
        {
            get
            {
                return _Cmd8 ??
                    (_Cmd8 = new RelayCommand(() =>
                    {
                        Request(async (t) =>
                        {
                            // The text page is written as 0 and the profile page as 1.
                            return await t.OnwerDevice.UiPage.WriteAsync(0);
                        });
                    }));
            }
        }

        public RelayCommand SetProfileUiPageCommand
        {
            get
            {
                return _Cmd9 ??
                    (_Cmd9 = new RelayCommand(() =>
                    {
                        Request(async (t) =>
                        {
                            return await t.OnwerDevice.UiPage.WriteAsync( 1);
                        });
                    }));
            }
        }

        public RelayCommand OpenSoundCommand
        {
            get
            {
                return _Cmd5 ??
                    (_Cmd5 = new RelayCommand(() =>
                    {
                        Request(async (t) =>
                        {
                            // Sound on is 1 and off is 0, the reverse of the order used for the
                            // language and unit pairs.
                            return await t.OnwerDevice.SoundState.WriteAsync(1);
                        });
                    }));
            }
        }

        public RelayCommand CloseSoundCommand
        {
            get
            {
                return _Cmd6 ??
                    (_Cmd6 = new RelayCommand(() =>
                    {
                        Request(async (t) =>
                        {
                            return await t.OnwerDevice.SoundState.WriteAsync(0);
                        });
                    }));
            }
        }

        public RelayCommand ReturnToFactoryCommand
        {
            get
            {
                return _Cmd7 ??
                    (_Cmd7 = new RelayCommand(() =>
                    {
                         // The returned task is not awaited, so the command returns at once while
                         // the reset carries on.
                         ReturnToFactoryAsync();
                    }));
            }
        }

        /// <summary>
        /// Starts the request and returns without awaiting the task it gets back, passing true as
        /// given.
        /// </summary>
        private void Request(Func<ITool, Task<object>> request)
        {
            SettingVm.RequestAsync(this, request, true);
        }

        public async Task ReturnToFactoryAsync()
        {
            { //关闭所有会话并重新打开
                // Sessions closed after a reset answer, waiting to be reopened; the request lambda
                // fills this list and the retry loop below empties it.
                var sessions = new List<ISession>();
                var devices = SettingVm.DevicesVm.Model.Devices;
                {
                    var ts = await SettingVm.RequestAsync(this, async (t) =>
                    {
                        var tokenSource = await t.OnwerDevice.Requester.ReturnToFactoryAsync(t.OnwerDevice);
                        // A session is closed only when the write got a response, it is not
                        // already in the list, and at most one device in the device list uses it,
                        // so a session shared by two devices stays open.
                        if (tokenSource?.WriteResp != null && sessions.Where(s => s == t.OnwerDevice.Session).FirstOrDefault() == null &&
                        devices.Where(device => device.Session == t.OnwerDevice.Session).Count() <= 1)
                        {
                            t.OnwerDevice.Session.Close();
                            sessions.Add(t.OnwerDevice.Session);
                        }
                        return tokenSource;
                    }, true);
                }

                // Each round first waits one second, so reopening stops after six rounds even if
                // some sessions are still closed.
                for (int i = 0; i < 6 && sessions.Count > 0; i++) //尝试6秒后重新打开
                {
                    await TaskEx.Delay(1000);
                   
                    for (int j = 0; j < sessions.Count; j++)
                    {
                        try
                        {
                            var session = sessions[j];
                            // Open runs on a worker thread; if it throws, the empty catch swallows
                            // it and the session stays in the list for the next round.
                            await TaskEx.Run(() =>
                            {
                                session.Open();
                                sessions.Remove(session);
                                // After a removal the next session shifts into index j, so
                                // stepping back lets the loop's j++ land on it: with [A, B],
                                // opening A leaves [B], and j goes to -1 and then back to 0, so B
                                // is tried next.
                                j--;
                            });
                            // Assigning Selected to itself runs its setter again for the selected
                            // device whose session just reopened.
                            if (session == SettingVm.DevicesVm.Model.Selected.Session)
                                SettingVm.DevicesVm.Model.Selected = SettingVm.DevicesVm.Model.Selected;
                        }
                        catch { }
                    }
                }
            }
        }
    }
}
