using System;
using System.Collections.Generic;

namespace Zenvitia.BaseCam
{
    /// <summary>
    /// The game's console command "bc" / "basecam". User mistakes come back as ArgumentException
    /// or InvalidOperationException and are printed as their message.
    /// </summary>
    public sealed class ConsoleCmdBaseCam : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "bc", "basecam" }; }

        public override string getDescription() { return "BaseCam: second camera in the world. " + BaseCamera.Help; }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            SdtdConsole console = SingletonMonoBehaviour<SdtdConsole>.Instance;
            try
            {
                if (!BaseCamera.EnsureReady()) { console.Output("BaseCam: no loaded world with a local player."); return; }
                console.Output(BaseCamera.Active.Command(_params));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { console.Output(ex.Message); }
        }
    }
}
