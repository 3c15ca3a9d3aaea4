namespace RennotecGameBar
{
    using Microsoft.Gaming.XboxGameBar;
    using System;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;
    using Windows.Data.Json;
    using Windows.Storage;
    using Windows.UI;
    using Windows.UI.Xaml;
    using Windows.UI.Xaml.Controls;
    using Windows.UI.Xaml.Media;
    using Windows.UI.Xaml.Media.Imaging;
    using Windows.UI.Xaml.Navigation;

    public sealed class OverlayTag
    {
        public string Label { get; set; }
        public Brush Border { get; set; }
        public Brush Foreground { get; set; }
    }

    public sealed class OverlayPerson
    {
        public string Name { get; set; }
        public string Initial { get; set; }
        public Brush AvatarFill { get; set; }
        public Brush AvatarStroke { get; set; }
        public bool Speaking { get; set; }
        public bool MicMuted { get; set; }
        public bool AudioMuted { get; set; }
        public ObservableCollection<OverlayTag> Tags { get; } = new ObservableCollection<OverlayTag>();

        public static OverlayPerson FromJson(JsonObject value)
        {
            var name = value.GetNamedString("name", "Amigo");
            var speaking = value.GetNamedBoolean("speaking", false);
            var avatar = value.GetNamedString("avatar", "");
            var person = new OverlayPerson
            {
                Name = name,
                Initial = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?",
                Speaking = speaking,
                MicMuted = value.GetNamedBoolean("micMuted", false) && !value.GetNamedBoolean("companionMic", false),
                AudioMuted = value.GetNamedBoolean("audioMuted", false),
                AvatarStroke = new SolidColorBrush(speaking ? Color.FromArgb(255, 101, 212, 152) : Colors.Transparent),
                AvatarFill = new SolidColorBrush(Color.FromArgb(255, 71, 61, 75))
            };
            if (Uri.TryCreate(avatar, UriKind.Absolute, out var avatarUri))
            {
                person.Initial = "";
                person.AvatarFill = new ImageBrush { ImageSource = new BitmapImage(avatarUri), Stretch = Stretch.UniformToFill };
            }
            if (value.TryGetValue("tags", out var tagsValue) && tagsValue.ValueType == JsonValueType.Array)
            {
                var tags = tagsValue.GetArray();
                // At most two tags are shown; later entries are ignored.
                for (uint index = 0; index < Math.Min(2, tags.Count); index++)
                {
                    var tag = tags.GetObjectAt(index);
                    var color = ParseColor(tag.GetNamedString("color", "#FA6157"));
                    person.Tags.Add(new OverlayTag
                    {
                        Label = tag.GetNamedString("label", ""),
                        Border = new SolidColorBrush(color),
                        Foreground = new SolidColorBrush(color)
                    });
                }
            }
            return person;
        }

        private static Color ParseColor(string value)
        {
            try
            {
                var text = value.TrimStart('#');
                // TrimStart drops every leading '#'. Anything other than six characters after that
                // gets the default colour, which equals #FA6157.
                if (text.Length != 6)
                {
                    return Color.FromArgb(255, 250, 97, 87);
                }
                // For example, #65D498 gives 101, 212, 152. A non-hex digit throws, and the catch
                // returns the default.
                return Color.FromArgb(255, Convert.ToByte(text.Substring(0, 2), 16), Convert.ToByte(text.Substring(2, 2), 16), Convert.ToByte(text.Substring(4, 2), 16));
            }
            catch
            {
                return Color.FromArgb(255, 250, 97, 87);
            }
        }
    }

    public sealed partial class VoiceOverlay : Page
    {
        private readonly ObservableCollection<OverlayPerson> people = new ObservableCollection<OverlayPerson>();
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        private bool reading;
        private XboxGameBarWidget widget;

        public VoiceOverlay()
        {
            this.InitializeComponent();
            this.PeopleList.ItemsSource = this.people;
            this.timer.Tick += this.ReadState;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            this.widget = e.Parameter as XboxGameBarWidget;
            if (this.widget != null)
            {
                this.widget.PinningSupported = true;
            }
            this.timer.Start();
            // Reads once right away rather than waiting for the first tick; the task is not
            // awaited.
            this.ReadStateFile();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            this.timer.Stop();
        }

        private async void ReadState(object sender, object e)
        {
            await this.ReadStateFile();
        }

        private async Task ReadStateFile()
        {
            // Ticks arrive every 120 ms while an earlier read may still be awaiting file I/O. This
            // flag drops overlapping reads so two reads never rebuild the list at once.
            if (this.reading)
            {
                return;
            }

            this.reading = true;

            try
            {
                var file = await ApplicationData.Current.LocalFolder.GetFileAsync("voice-overlay-state.json");
                var json = await FileIO.ReadTextAsync(file);
                var value = JsonObject.Parse(json);
                // Opacity is applied before the enabled check and clamped to 0.1–1, with a default
                // of 0.5. For example, 0 becomes 0.1 and 3 becomes 1.
                this.Root.Opacity = Math.Max(0.1, Math.Min(1, value.GetNamedNumber("opacity", 0.5)));
                // The list is rebuilt from scratch on each read; when enabled is false or absent
                // it stays empty.
                this.people.Clear();
                if (!value.GetNamedBoolean("enabled", false))
                {
                    return;
                }
                foreach (var personValue in value.GetNamedArray("people", new JsonArray()))
                {
                    if (personValue.ValueType == JsonValueType.Object)
                    {
                        this.people.Add(OverlayPerson.FromJson(personValue.GetObject()));
                    }
                }
            }
            catch
            {
                // Any failure, such as a missing file or malformed JSON, shows no people; opacity
                // keeps whatever value was last set.
                this.people.Clear();
            }
            finally
            {
                // Reset in finally so early returns and failures never leave later reads blocked.
                this.reading = false;
            }
        }
    }
}
