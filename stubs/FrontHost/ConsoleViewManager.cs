// Stand-in for the host's screens: prints what a plug-in shows and reads the answer from the next input line.
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.UI;

namespace FrontHost
{
    public sealed partial class ConsoleViewManager : IViewManager
    {
        private readonly Host host;

        public ConsoleViewManager(Host host) => this.host = host;

        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            host.Print($"[chooser] {title}");
            for (var i = 0; i < items.Count; i++)
                host.Print($"  {i + 1}. {items[i]}");
            var answer = host.ReadAnswer();
            return int.TryParse(answer, out var number) ? number - 1 : items.ToList().IndexOf(answer);
        }

        public string ShowKeyboard(string title, string initialText)
        {
            host.Print($"[keyboard] {title}");
            return host.ReadAnswer();
        }

        public void ShowErrorPopup(string message) => host.Print($"[error popup] {message}");
    }
}
