// Stand-in for the outside editors namespace that the library imports: only the member that the
// library calls, written from that call; decoding is left to WPF's own ImageSourceConverter.
namespace DevExpress.Xpf.Editors {
    using System;
    using System.IO;
    using System.Windows.Media;

    public static class ImageEditStrategy {
        public static ImageSource GetImageFromData(object data) {
            if(data is ImageSource)
                return (ImageSource)data;
            if(data is byte[] || data is Stream || data is Uri)
                return (ImageSource)new ImageSourceConverter().ConvertFrom(data);
            return null;
        }
    }
}
