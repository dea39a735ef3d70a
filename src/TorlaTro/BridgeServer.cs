using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TorlaTro
{
    /// <summary>
    /// Wraps a queued request together with the callback that receives its response.
    /// </summary>
    public class QueuedCommand
    {
        public BridgeRequest Request { get; set; }
        public Action<BridgeResponse> Callback { get; set; }
        internal int? RestoreModelHash;
    }

    public class BridgeServer
    {
        private readonly int _port;
        private TcpListener _listener;
        private Thread _listenThread;
        private volatile bool _isRunning;

        public event Action<string> OnLog;

        private readonly List<ConnectedClient> _clients = new List<ConnectedClient>();
        private readonly object _clientsLock = new object();

        private readonly ConcurrentQueue<QueuedCommand> _commandQueue = new ConcurrentQueue<QueuedCommand>();

        public BridgeServer(int port = 51236)
        {
            _port = port;
        }

        public void Start()
        {
            if (_isRunning) return;

            try
            {
                _listener = new TcpListener(IPAddress.Loopback, _port);
                _listener.Start();
                _isRunning = true;

                _listenThread = new Thread(ListenLoop) { IsBackground = true, Name = "TorlaTro_TcpListener" };
                _listenThread.Start();

                Log("BridgeServer listening on 127.0.0.1:" + _port);
            }
            catch (Exception ex)
            {
                Log("Failed to start BridgeServer on port " + _port + ": " + ex.Message);
            }
        }

        public void Stop()
        {
            _isRunning = false;
            try
            {
                if (_listener != null)
                {
                    _listener.Stop();
                    _listener = null;
                }
            }
            catch { }

            lock (_clientsLock)
            {
                foreach (var c in _clients)
                {
                    c.Dispose();
                }
                _clients.Clear();
            }
            Log("BridgeServer stopped.");
        }

        public bool TryDequeueCommand(out QueuedCommand command)
        {
            return _commandQueue.TryDequeue(out command);
        }

        private void ListenLoop()
        {
            while (_isRunning && _listener != null)
            {
                try
                {
                    TcpClient tcp = _listener.AcceptTcpClient();
                    tcp.NoDelay = true;

                    var client = new ConnectedClient(tcp, OnClientMessageReceived, OnClientDisconnected);
                    lock (_clientsLock)
                    {
                        _clients.Add(client);
                    }
                    Log("Client connected: " + tcp.Client.RemoteEndPoint);
                    client.StartReading();
                }
                catch (SocketException)
                {
                    if (!_isRunning) break;
                }
                catch (Exception ex)
                {
                    Log("Exception in AcceptTcpClient: " + ex.Message);
                }
            }
        }

        private void OnClientMessageReceived(ConnectedClient client, string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;

            BridgeRequest req = JsonHelper.DeserializeRequest(line);
            if (req == null)
            {
                var errRes = BridgeResponse.Fail("unknown", "Invalid JSON request syntax.");
                client.Send(JsonHelper.Serialize(errRes));
                return;
            }

            EnqueueRequest(req, (response) =>
            {
                client.Send(JsonHelper.Serialize(response));
            });
        }

        internal bool EnqueueRequest(BridgeRequest req, Action<BridgeResponse> callback)
        {
            if (NibMenuPaging.IsMenu(req))
            {
                try
                {
                    NibMenuPaging.RequestPage(req);
                    NibMenuPaging.RequestView(req);
                }
                catch (InvalidOperationException ex)
                {
                    callback(BridgeResponse.Fail(req.id, ex.Message));
                    return false;
                }
            }

            var queued = new QueuedCommand
            {
                Request = req,
                Callback = (response) => callback(NibMenuPaging.Response(req, response))
            };
            _commandQueue.Enqueue(queued);
            return true;
        }

        private void OnClientDisconnected(ConnectedClient client)
        {
            lock (_clientsLock)
            {
                _clients.Remove(client);
            }
            Log("Client disconnected.");
        }

        private void Log(string msg)
        {
            var handler = OnLog;
            if (handler != null)
            {
                handler("[Server] " + msg);
            }
        }

        private class ConnectedClient : IDisposable
        {
            private readonly TcpClient _tcp;
            private readonly NetworkStream _stream;
            private readonly StreamReader _reader;
            private readonly StreamWriter _writer;
            private readonly Action<ConnectedClient, string> _onMessage;
            private readonly Action<ConnectedClient> _onDisconnect;
            private Thread _readThread;
            private volatile bool _isDisposed;
            private readonly object _sendLock = new object();

            public ConnectedClient(TcpClient tcp, Action<ConnectedClient, string> onMessage, Action<ConnectedClient> onDisconnect)
            {
                _tcp = tcp;
                _stream = tcp.GetStream();
                _reader = new StreamReader(_stream, Encoding.UTF8);
                _writer = new StreamWriter(_stream, new UTF8Encoding(false)) { AutoFlush = true };
                _onMessage = onMessage;
                _onDisconnect = onDisconnect;
            }

            public void StartReading()
            {
                _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "TorlaTro_ClientReader" };
                _readThread.Start();
            }

            private void ReadLoop()
            {
                try
                {
                    while (!_isDisposed && _tcp.Connected)
                    {
                        string line = _reader.ReadLine();
                        if (line == null) break; // Disconnected

                        _onMessage(this, line);
                    }
                }
                catch { }
                finally
                {
                    Dispose();
                    _onDisconnect(this);
                }
            }

            public void Send(string text)
            {
                if (_isDisposed) return;
                try
                {
                    lock (_sendLock)
                    {
                        _writer.WriteLine(text);
                    }
                }
                catch { }
            }

            public void Dispose()
            {
                if (_isDisposed) return;
                _isDisposed = true;
                try { _reader.Dispose(); } catch { }
                try { _writer.Dispose(); } catch { }
                try { _stream.Dispose(); } catch { }
                try { _tcp.Close(); } catch { }
            }
        }
    }

    internal static class ChainsawManEnhancedBindings
    {
        internal const string ModId = "nib_chainsaw_man";
        internal const string FileName = "ChainsawMan.ENdll";
        internal const string BinaryHash =
            "0A9E5E5A899128008E99D60F56CA8E3F126D628777C980FEA544E1495A50D86D";
        internal const string AuthorMenuSignature =
            "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100666319;
        internal const string WheelSignature =
            "3974b72d01c9";
        private static bool registered;
        private static readonly object registerGate = new object();

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root,
            string show, int token, string visible)
        {
            return new NibOriginalMenu.Binding[] {
                new NibOriginalMenu.Binding {
                    Id = "menu:open_original",
                    Label = "Mở menu mod",
                    HandlerType = type,
                    HandlerName = show,
                    HandlerToken = token,
                    HandlerPath = new[] { root },
                    MenuType = type,
                    MenuPath = new[] { root },
                    VisiblePath = new[] { visible },
                    ShowPreviousType = type,
                    ToggleNoArgs = false
                }
            };
        }

        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            return new MultiModBinding {
                OriginalMenus = MainMenu("̂̓̕.̂̒̕", "̅̃", "̖̂̌", 100666285, "̃̀̅"),
                AiWrapperList = "̍̏",
                AiWrapperController = "̄̒̎",
                AiAllyFlag = "̘̃̋",
                AiClearEnemies = "̃̍",
                AiClearAllies = "̃̎",
                PreserveSuitPed = "̈̊̌",
                RestoreModelType = "̃̂̂.̃̂́",
                RestoreModelField = "̃̂̋",
                AiFactory = "̂̋",
                AiExtraBoolean = false,
                AiLists = new[] { "̉̅", "̉̆" },
                TransitionPhase = "̊̂",
                ModId = ModId,
                FileName = FileName,
                BinaryHash = BinaryHash,
                ScriptType = "́̎.́̍",
                Initialize = "̗́",
                Activate = "̂̇",
                SuitType = "̃̂̂.̃̂́+̈̉̊",
                Container = "̅̀",
                Suits = "̃̂̊",
                SuitPath = "̖̈̊",
                ActiveSuit = "̅́",
                Controller = "̍̌",
                ControllerType = "́̎.́̍+̘̃̎",
                ControllerPed = "̗̃̅",
                ControllerSuit = "̗̃̃",
                RootMenu = "̅̃",
                RuntimeHash = "DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71"
            };
        }

        internal static bool RegisterRuntime()
        {
            lock (registerGate)
            {
                if (registered) return true;
                registered = true;
            }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin {
                ModId = ModId,
                Hash = BinaryHash,
                Signature = AuthorMenuSignature,
                LabelGetterToken = AuthorMenuLabelGetterToken
            });
            NibWheelSkills.RegisterRule(WheelRule());
            return true;
        }

        internal static NibWheelSkills.Rule WheelRule()
        {
            return new NibWheelSkills.Rule {
                ModId = ModId,
                Hash = BinaryHash,
                WheelOwner = "controller",
                WheelField = "\\u0303\\u0317\\u0304",
                WheelIndex = 8,
                Signature = WheelSignature
            };
        }
    }

    internal static class ChainsawWeaponEnhancedBindings
    {
        internal const string ModId = "nib_chainsaw_weapon";
        internal const string FileName = "Chainsaw.ENdll";
        internal const string BinaryHash =
            "6E8CCC096DCE78EE1A62A2561C4AB85B9C2CEE55B34AC26F23AD86F97B8D4D99";
        internal const string AuthorMenuSignature =
            "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100666888;
        internal const string WheelSignature =
            "c6b3a1c12b19";
        private static bool registered;
        private static readonly object registerGate = new object();

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root,
            string show, int token, string visible)
        {
            return new NibOriginalMenu.Binding[] {
                new NibOriginalMenu.Binding {
                    Id = "menu:open_original",
                    Label = "Mở menu mod",
                    HandlerType = type,
                    HandlerName = show,
                    HandlerToken = token,
                    HandlerPath = new[] { root },
                    MenuType = type,
                    MenuPath = new[] { root },
                    VisiblePath = new[] { visible },
                    ShowPreviousType = type,
                    ToggleNoArgs = false
                }
            };
        }

        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            return new MultiModBinding {
                OriginalMenus = MainMenu("̃̄̆.̃̄̅", "̆̑", "̘̃̄", 100666854, "̃̇̑"),
                ActivateReturnsObject = true,
                PreActivateModels = new[] { "nib_chainsaw" },
                PreActivateModelWaitMs = 3000,
                AiExtraBoolean = true,
                PreserveSuitPed = "̗̗̉",
                RestoreModelType = "̃̉̎.̃̉̍",
                RestoreModelField = "̗̃̉",
                AiFactory = "̂̍",
                AiLists = new[] { "̍̆", "̍̇" },
                AiWrapperList = "̗̒",
                AiWrapperController = "̘̘̅",
                AiAllyFlag = "̅̂̓",
                AiClearEnemies = "̄̅",
                AiClearAllies = "̄̆",
                TransitionPhase = "̍̓",
                ModId = ModId,
                FileName = FileName,
                BinaryHash = BinaryHash,
                ScriptType = "́̎.́̍",
                Initialize = "́̔",
                Activate = "̂̉",
                SuitType = "̃̉̎.̃̉̍+̖̉̕",
                Container = "̆̎",
                Suits = "̖̃̉",
                SuitPath = "̘̉̈",
                ActiveSuit = "̆̏",
                Controller = "̒̓",
                ControllerType = "́̎.́̍+̄̑̇",
                ControllerPed = "̅́̎",
                ControllerSuit = "̅́̌",
                RootMenu = "̆̑",
                RuntimeHash = "DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71"
            };
        }

        internal static bool RegisterRuntime()
        {
            lock (registerGate)
            {
                if (registered) return true;
                registered = true;
            }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin {
                ModId = ModId,
                Hash = BinaryHash,
                Signature = AuthorMenuSignature,
                LabelGetterToken = AuthorMenuLabelGetterToken
            });
            NibWheelSkills.RegisterRule(WheelRule());
            return true;
        }

        internal static NibWheelSkills.Rule WheelRule()
        {
            return new NibWheelSkills.Rule {
                ModId = ModId,
                Hash = BinaryHash,
                WheelOwner = "controller",
                WheelField = "\\u0305\\u0301\\u030d",
                WheelIndex = 18,
                Signature = WheelSignature
            };
        }
    }

    internal static class GangsAttackEnhancedBindings
    {
        internal const string ModId = "nib_gangs_attack";
        internal const string FileName = "GangsAttack.ENdll";
        internal const string BinaryHash =
            "016B3774B1E3B90A69A2DB9560DCFE6044F53B1B5250F2D6397D4E9F58AF41CD";
        internal const string AuthorMenuSignature =
            "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100665238;
        private static bool registered;
        private static readonly object registerGate = new object();

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root,
            string show, int token, string visible)
        {
            return new NibOriginalMenu.Binding[] {
                new NibOriginalMenu.Binding {
                    Id = "menu:open_original",
                    Label = "Mở menu mod",
                    HandlerType = type,
                    HandlerName = show,
                    HandlerToken = token,
                    HandlerPath = new[] { root },
                    MenuType = type,
                    MenuPath = new[] { root },
                    VisiblePath = new[] { visible },
                    ShowPreviousType = type,
                    ToggleNoArgs = false
                }
            };
        }

        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            return new MultiModBinding {
                OriginalMenus = MainMenu("̂̋̌.̂̋̋", "̄̂", "̂̌̅", 100665204, "̗̂̎"),
                ControllerHasNoSuitReference = true,
                InitializeReturnsBoolean = true,
                SingleSuitArgument = true,
                PreserveSuitPed = "̆̎̐",
                RestoreModelType = "̂̐̔.̂̐̓",
                RestoreModelField = "̂̑̄",
                ModId = ModId,
                FileName = FileName,
                BinaryHash = BinaryHash,
                ScriptType = "́̎.́̍",
                Initialize = "̗́",
                Activate = "̂̈",
                SuitType = "̂̐̔.̂̐̓+̆̍̎",
                Container = "̘̃",
                Suits = "̂̑̃",
                SuitPath = "̆̏́",
                ActiveSuit = "̄̀",
                Controller = "̆̀",
                ControllerType = "́̎.́̍+̃́̇",
                ControllerPed = "̃̃̀",
                RootMenu = "̄̂",
                RuntimeHash = "DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71"
            };
        }

        internal static bool RegisterRuntime()
        {
            lock (registerGate)
            {
                if (registered) return true;
                registered = true;
            }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin {
                ModId = ModId,
                Hash = BinaryHash,
                Signature = AuthorMenuSignature,
                LabelGetterToken = AuthorMenuLabelGetterToken
            });
            return true;
        }
    }

    internal static class GodOfWarEnhancedBindings
    {
        internal const string ModId = "nib_god_of_war";
        internal const string FileName = "GodOfWar.ENdll";
        internal const string BinaryHash =
            "E5EA49F5D562386C72B1547D6A87C20D119985ABAAD8C899CECCEC6F3618D9D8";
        internal const string AuthorMenuSignature =
            "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100666608;
        private static bool registered;
        private static readonly object registerGate = new object();

        internal const string WheelSignature =
            "3974b72d01c9";

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root,
            string show, int token, string visible)
        {
            return new NibOriginalMenu.Binding[] {
                new NibOriginalMenu.Binding {
                    Id = "menu:open_original",
                    Label = "Mở menu mod",
                    HandlerType = type,
                    HandlerName = show,
                    HandlerToken = token,
                    HandlerPath = new[] { root },
                    MenuType = type,
                    MenuPath = new[] { root },
                    VisiblePath = new[] { visible },
                    ShowPreviousType = type,
                    ToggleNoArgs = false
                }
            };
        }

        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            return new MultiModBinding {
                OriginalMenus = MainMenu("̂̐̀.̘̂̏", "̄̒", "̂̐̒", 100666574, "̂̓̋"),
                PreserveSuitPed = "̈̊̃",
                RestoreModelType = "̂̈̕.̂̇̕",
                RestoreModelField = "̂̑̕",
                AiWrapperList = "̈̆",
                AiWrapperController = "̄̍̕",
                AiAllyFlag = "̘̃̒",
                AiClearEnemies = "̃̆",
                AiClearAllies = "̃̇",
                AiFactory = "̂̊",
                AiReturnsVoid = true,
                AiExtraBoolean = false,
                AiLists = new[] { "̆̊", "̆̋" },
                TransitionPhase = "̇̊",
                ModId = ModId,
                ControllerReadyFlag = "̃̈̕",
                RestoreDirectVisibility = true,
                RemoveBeforeSwitch = true,
                FileName = FileName,
                BinaryHash = BinaryHash,
                ScriptType = "́̎.́̍",
                Initialize = "̖́",
                Activate = "̂̅",
                SuitType = "̂̈̕.̂̇̕+̈̉́",
                Container = "̄̏",
                Suits = "̂̐̕",
                SuitPath = "̈̊̍",
                ActiveSuit = "̄̐",
                Controller = "̈̅",
                ControllerType = "́̎.́̍+̘̃̈",
                ControllerPed = "̃̒̐",
                ControllerSuit = "̄̑̂",
                ControllerConfig = "̃̒̏",
                ControllerConfigType = "́̎.́̍+̖̄̐",
                RootMenu = "̄̒",
                SingleSuitArgument = false,
                RuntimeHash = "DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71"
            };
        }

        internal static bool RegisterRuntime()
        {
            lock (registerGate)
            {
                if (registered) return true;
                registered = true;
            }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin {
                ModId = ModId,
                Hash = BinaryHash,
                Signature = AuthorMenuSignature,
                LabelGetterToken = AuthorMenuLabelGetterToken
            });
            NibWheelSkills.RegisterRule(WheelRule());
            return true;
        }

        internal static NibWheelSkills.Rule WheelRule()
        {
            return new NibWheelSkills.Rule {
                ModId = ModId,
                Hash = BinaryHash,
                WheelOwner = "controller",
                WheelField = "\\u0303\\u0314\\u030b",
                WheelIndex = 45,
                Signature = WheelSignature
            };
        }
    }

    internal static class GodzillaEnhancedBindings
    {
        internal const string ModId = "nib_godzilla";
        internal const string FileName = "Godzilla.ENdll";
        internal const string BinaryHash =
            "773B877B2394669AAE6323899189F3A3B7876B8BB63843FB92A48AF92A14F760";
        internal const string AuthorMenuSignature =
            "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100666207;
        private static bool registered;
        private static readonly object registerGate = new object();

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root,
            string show, int token, string visible)
        {
            return new NibOriginalMenu.Binding[] {
                new NibOriginalMenu.Binding {
                    Id = "menu:open_original",
                    Label = "Mở menu mod",
                    HandlerType = type,
                    HandlerName = show,
                    HandlerToken = token,
                    HandlerPath = new[] { root },
                    MenuType = type,
                    MenuPath = new[] { root },
                    VisiblePath = new[] { visible },
                    ShowPreviousType = type,
                    ToggleNoArgs = false
                }
            };
        }

        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            return new MultiModBinding {
                OriginalMenus = MainMenu("̖̂̉.̖̂̈", "̆̆", "̗̂̂", 100666173, "̃̀̔"),
                AiWrapperList = "̘̍",
                AiWrapperController = "̅́̄",
                AiAllyFlag = "̄̅̇",
                AiClearEnemies = "̄́",
                AiClearAllies = "̄̂",
                PreserveSuitPed = "̈̔̔",
                RestoreModelType = "̃̂̑.̃̂̐",
                RestoreModelField = "̃̃́",
                AiFactory = "̂̕",
                AiExtraBoolean = true,
                AiLists = new[] { "̊̃", "̊̄" },
                TransitionPhase = "̊̐",
                ModId = ModId,
                FileName = FileName,
                BinaryHash = BinaryHash,
                ScriptType = "́̎.́̍",
                Initialize = "́̔",
                Activate = "̂̑",
                SuitType = "̃̂̑.̃̂̐+̈̓̒",
                Container = "̆̃",
                Suits = "̃̃̀",
                SuitPath = "̈̅̕",
                ActiveSuit = "̆̄",
                Controller = "̖̍",
                ControllerType = "́̎.́̍+̃̔̀",
                ControllerPed = "̄̃̔",
                ControllerSuit = "̄̃̑",
                RootMenu = "̆̆",
                RuntimeHash = "DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71"
            };
        }

        internal static bool RegisterRuntime()
        {
            lock (registerGate)
            {
                if (registered) return true;
                registered = true;
            }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin {
                ModId = ModId,
                Hash = BinaryHash,
                Signature = AuthorMenuSignature,
                LabelGetterToken = AuthorMenuLabelGetterToken
            });
            return true;
        }
    }

    internal static class HogwartsWizardsVEnhancedBindings
    {
        internal const string ModId = "nib_hogwarts_wizardsv";
        internal const string FileName = "WizardsV.ENdll";
        internal const string BinaryHash =
            "BCCFA578CC9C751228BF98071572BE9E7BD3C9F6CEF6090F9236D07940BF51EC";
        internal const string AuthorMenuSignature =
            "f85037f9ad41";
        internal const int AuthorMenuLabelGetterToken = 100666726;
        internal const string WheelSignature =
            "3974b72d01c9";
        private static bool registered;
        private static readonly object registerGate = new object();

        private static NibOriginalMenu.Binding[] MainMenu(string type, string root,
            string show, int token, string visible)
        {
            return new NibOriginalMenu.Binding[] {
                new NibOriginalMenu.Binding {
                    Id = "menu:open_original",
                    Label = "Mở menu mod",
                    HandlerType = type,
                    HandlerName = show,
                    HandlerToken = token,
                    HandlerPath = new[] { root },
                    MenuType = type,
                    MenuPath = new[] { root },
                    VisiblePath = new[] { visible },
                    ShowPreviousType = type,
                    ToggleNoArgs = false
                }
            };
        }

        internal static MultiModBinding Create()
        {
            RegisterRuntime();
            return new MultiModBinding {
                OriginalMenus = MainMenu("̘̂̕.̗̂̕", "̅̏", "̖̂̑", 100666692, "̃̀̊"),
                AiWrapperList = "̎̉",
                AiWrapperController = "̅̈̉",
                AiAllyFlag = "̄̎̎",
                AiClearEnemies = "̘̃",
                AiClearAllies = "̄̀",
                PreserveSuitPed = "̘̈̒",
                RestoreModelType = "̃̂̇.̃̂̆",
                RestoreModelField = "̃̂̐",
                AiFactory = "̂̋",
                AiExtraBoolean = false,
                AiLists = new[] { "̉̕", "̖̉" },
                TransitionPhase = "̊̒",
                ModId = ModId,
                FileName = FileName,
                BinaryHash = BinaryHash,
                ScriptType = "́̎.́̍",
                Initialize = "̗́",
                Activate = "̂̇",
                SuitType = "̃̂̇.̃̂̆+̗̈̐",
                Container = "̅̌",
                Suits = "̃̂̏",
                SuitPath = "̉̀̃",
                ActiveSuit = "̅̍",
                Controller = "̎̆",
                ControllerType = "́̎.́̍+̄̄̓",
                ControllerPed = "̄̍̅",
                ControllerSuit = "̄̍̃",
                RootMenu = "̅̏",
                RuntimeHash = "DBF8FC318730D7101E945D0F4B6552E34C8559BEEE6978826D5067329358CB71"
            };
        }

        internal static bool RegisterRuntime()
        {
            lock (registerGate)
            {
                if (registered) return true;
                registered = true;
            }
            NibAuthorMenu.RegisterPin(new NibAuthorMenu.Pin {
                ModId = ModId,
                Hash = BinaryHash,
                Signature = AuthorMenuSignature,
                LabelGetterToken = AuthorMenuLabelGetterToken
            });
            NibWheelSkills.RegisterRule(WheelRule());
            return true;
        }

        internal static NibWheelSkills.Rule WheelRule()
        {
            return new NibWheelSkills.Rule {
                ModId = ModId,
                Hash = BinaryHash,
                WheelOwner = "controller",
                WheelField = "\\u0304\\u030d\\u0304",
                WheelIndex = 7,
                Signature = WheelSignature
            };
        }
    }
}
