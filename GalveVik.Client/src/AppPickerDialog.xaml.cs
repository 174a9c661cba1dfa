/*
 * Modal picker that lists a machine's published apps, plus a first "whole desktop" entry, and
 * reports the chosen slot and name. The items are filled synchronously in the constructor. Icons
 * arrive later: once the window has loaded, LoadIconsAsync downloads each icon over HTTP and sets
 * Item.Icon, and change notification updates the visible row. OnCreate copies the selection into
 * SelectedSlot and SelectedName before closing with a true result.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using GalveVik.Protocol;

namespace GalveVik.Client;

/// <summary>
/// Lista de aplicativos PUBLICADOS de uma máquina. Primeiro item: TODA a área de
/// trabalho — o cliente também pode executar qualquer programa que esteja nela.
/// </summary>
public partial class AppPickerDialog : ModalWindow
{
    private readonly string _portalHost;

    /// <summary>
    /// Stays -1 unless a row is chosen, and -1 is also the slot of the whole-desktop row, so both
    /// mean the full desktop.
    /// </summary>
    public int SelectedSlot { get; private set; } = -1;
    public string SelectedName { get; private set; } = "";

    private readonly System.Collections.ObjectModel.ObservableCollection<Item> _items = new();

    public AppPickerDialog(string hostName, IReadOnlyList<PublishedAppsClient.PublishedApp> apps, string portalHost)
    {
        InitializeComponent();
        _portalHost = portalHost;
        HeaderSubtitle = hostName;
        // Slot -1 marks the desktop entry; published apps carry their real slot numbers.
        _items.Add(new Item { Slot = -1, Name = "Toda a área de trabalho" });
        foreach (var a in apps)
        {
            _items.Add(new Item { Slot = a.Slot, Name = a.Name, IconUrl = a.IconUrl });
        }
        List.ItemsSource = _items;
        // Preselects the first published app when there is one (index 1); otherwise it preselects
        // the desktop row (index 0).
        List.SelectedIndex = apps.Count > 0 ? 1 : 0;
        // Icons are fetched only after the window is shown, so slow or failing downloads never
        // delay its display.
        Loaded += async (_, _) => await LoadIconsAsync();
    }

    /// <summary>Carrega os PNGs dos slots (portal autenticado, mesma idéia do ícone do cliente) sem travar a janela.</summary>
    private async Task LoadIconsAsync()
    {
        try
        {
            // One client serves every download in this load, with a 15-second timeout per request.
            using var http = new HttpClient(EndpointConnector.CreateHttpHandler())
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
            // Icons load one after another; a failure on one item is caught inside the loop and
            // does not stop the rest.
            foreach (var it in _items.Where(i => !string.IsNullOrEmpty(i.IconUrl)))
            {
                try
                {
                    var url = it.IconUrl!.StartsWith("http") ? it.IconUrl! : "https://" + _portalHost + it.IconUrl;
                    var data = await http.GetByteArrayAsync(url);
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    using (var ms = new MemoryStream(data))
                    {
                        bmp.BeginInit();
                        // OnLoad makes EndInit decode the whole stream at once, which is why the
                        // MemoryStream can be disposed right after this block.
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        // Freezing makes the bitmap immutable before it is handed to the list
                        // binding.
                        bmp.Freeze();
                        it.Icon = bmp;
                    }
                }
                catch
                {
                    // sem ícone → o item fica sem ele
                }
            }
        }
        catch
        {
            // cliente HTTP indisponível: a lista aparece sem ícones
        }
    }

    private void OnCreate(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is Item it)
        {
            SelectedSlot = it.Slot;
            SelectedName = it.Name;
        }
        // Setting DialogResult closes the modal window; selection data is already copied when a
        // row was selected.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Item da lista (slot publicado). Ícone: carregado via HTTP autenticado no portal.</summary>
    public sealed class Item : System.ComponentModel.INotifyPropertyChanged
    {
        private System.Windows.Media.ImageSource? _icon;

        public int Slot { get; set; }
        public string Name { get; set; } = "";
        public string? IconUrl { get; set; }

        public System.Windows.Media.ImageSource? Icon
        {
            get => _icon;
            // Raises PropertyChanged so a row already on screen shows its icon once the
            // asynchronous download sets it.
            set
            {
                _icon = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Icon)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
