// Stand-in for Xam.Plugin.Media (not served here; a device): the picked photo is the picture file
// that the platform head's gallery names, or none.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public class MediaFile
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Stream GetStream() => File.OpenRead(Path);
    }
}

namespace Plugin.Media
{
    public class MediaImplementation
    {
        /// <summary>The device's gallery: asks for a picture file, null or empty when none is picked.</summary>
        public Func<Task<string>> Gallery { get; set; }

        public async Task<MediaFile> PickPhotoAsync()
        {
            string path = Gallery == null ? null : await Gallery();
            return string.IsNullOrWhiteSpace(path) ? null : new MediaFile(path.Trim());
        }
    }

    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }
}
