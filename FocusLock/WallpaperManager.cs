using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

#if PASSWORD
namespace FocusLockPassword
#else
namespace FocusLock
#endif
{
    /// <summary>
    /// Builds the wallpaper list from a resource DLL, a Resources folder or generated gradients,
    /// then from downloaded and user folders. It hands out images randomly or in order.
    /// </summary>
    public class WallpaperManager
    {
        private string _appDataPath;
        private string _wallpaperFolder;
        private string _userImagesFolder;
        private List<WallpaperImage> _images;
        private Random _random;
        private int _currentIndex;
        
        public List<WallpaperImage> Images
        {
            // This is the internal list itself, not a copy, so changes made by callers affect the
            // rotation.
            get { return _images; }
        }

        // 预设内置图片 URL 列表（高质量风景图片）
        private string[] _presetImageUrls = new string[]
        {
            "https://images.unsplash.com/photo-1506905925346-21bda4d32df4?w=1920&q=85",
            "https://images.unsplash.com/photo-1464822759023-fed622ff2c3b?w=1920&q=85",
            "https://images.unsplash.com/photo-1519681393784-d120267933ba?w=1920&q=85",
            "https://images.unsplash.com/photo-1454496522488-7a8e488e8606?w=1920&q=85",
            "https://images.unsplash.com/photo-1544198365-f5d60b6f8f41?w=1920&q=85",
            "https://images.unsplash.com/photo-1486870591958-9b9d0d1dda99?w=1920&q=85",
            "https://images.unsplash.com/photo-1465056836041-7f43ac27dcb5?w=1920&q=85",
            "https://images.unsplash.com/photo-1500534314209-a25ddb2bd429?w=1920&q=85",
            "https://images.unsplash.com/photo-1434394354979-a235cd36269d?w=1920&q=85",
            "https://images.unsplash.com/photo-1483729558449-99ef09a8c325?w=1920&q=85",
            "https://images.unsplash.com/photo-1447752875215-b2761acb3c5d?w=1920&q=85",
            "https://images.unsplash.com/photo-1441974231531-c6227db76b6e?w=1920&q=85",
            "https://images.unsplash.com/photo-1511497584788-876760111969?w=1920&q=85",
            "https://images.unsplash.com/photo-1425913397330-cf8af2ff40a1?w=1920&q=85",
            "https://images.unsplash.com/photo-1473448912268-2022ce9509d8?w=1920&q=85",
            "https://images.unsplash.com/photo-1516214104703-d870798883c5?w=1920&q=85",
            "https://images.unsplash.com/photo-1507041957456-9c397ce39c97?w=1920&q=85",
            "https://images.unsplash.com/photo-1448375240586-882707db888b?w=1920&q=85",
            "https://images.unsplash.com/photo-1501785888041-af3ef285b470?w=1920&q=85",
            "https://images.unsplash.com/photo-1439066615861-d1af74d74000?w=1920&q=85",
            "https://images.unsplash.com/photo-1476514525535-07fb3b4ae5f1?w=1920&q=85",
            "https://images.unsplash.com/photo-1493246507139-91e8fad9978e?w=1920&q=85",
            "https://images.unsplash.com/photo-1505142468610-359e7d316be0?w=1920&q=85",
            "https://images.unsplash.com/photo-1433086966358-54859d0ed716?w=1920&q=85",
            "https://images.unsplash.com/photo-1465146344425-f00d5f5c8f07?w=1920&q=85",
            "https://images.unsplash.com/photo-1505118380757-91f5f5632de0?w=1920&q=85",
            "https://images.unsplash.com/photo-1518837695005-2083093ee35b?w=1920&q=85",
            "https://images.unsplash.com/photo-1507525428034-b723cf961d3e?w=1920&q=85",
            "https://images.unsplash.com/photo-1500375592092-40eb2168fd21?w=1920&q=85",
            "https://images.unsplash.com/photo-1437719417032-8595fd9e9dc6?w=1920&q=85",
            "https://images.unsplash.com/photo-1470252649378-9c29740c9fa8?w=1920&q=85",
            "https://images.unsplash.com/photo-1500382017468-9049fed747ef?w=1920&q=85",
            "https://images.unsplash.com/photo-1495616811223-4d98c6e9d869?w=1920&q=85",
            "https://images.unsplash.com/photo-1434725039720-aaad6dd32dfe?w=1920&q=85",
            "https://images.unsplash.com/photo-1504198458649-3128b932f49e?w=1920&q=85",
            "https://images.unsplash.com/photo-1472120435266-53107fd0c44a?w=1920&q=85",
            "https://images.unsplash.com/photo-1504257432389-52343af06ae3?w=1920&q=85",
            "https://images.unsplash.com/photo-1534088568595-a066f410bcda?w=1920&q=85",
            "https://images.unsplash.com/photo-1465146344425-f00d5f5c8f07?w=1920&q=85",
            "https://images.unsplash.com/photo-1419242902214-272b3f66ee7a?w=1920&q=85",
            "https://images.unsplash.com/photo-1507400492013-162706c8c05e?w=1920&q=85",
            "https://images.unsplash.com/photo-1519681393784-d120267933ba?w=1920&q=85",
            "https://images.unsplash.com/photo-1444703686981-a3abbc4d4fe3?w=1920&q=85",
            "https://images.unsplash.com/photo-1462331940025-496dfbfc7564?w=1920&q=85",
            "https://images.unsplash.com/photo-1451187580459-43490279c0fa?w=1920&q=85",
            "https://images.unsplash.com/photo-1446776811953-b23d57bd21aa?w=1920&q=85",
            "https://images.unsplash.com/photo-1480714378408-67cf0d13bc1b?w=1920&q=85",
            "https://images.unsplash.com/photo-1449824913935-59a10b8d2000?w=1920&q=85",
            "https://images.unsplash.com/photo-1514565131-fce0801e5785?w=1920&q=85",
            "https://images.unsplash.com/photo-1477959858617-67f85cf4f1df?w=1920&q=85",
            "https://images.unsplash.com/photo-1519501025264-65ba15a82390?w=1920&q=85",
            "https://images.unsplash.com/photo-1496568816309-51d7c20e3b21?w=1920&q=85",
            "https://images.unsplash.com/photo-1486325212027-8081e485255e?w=1920&q=85",
            "https://images.unsplash.com/photo-1479839672679-a46483c0e7c8?w=1920&q=85",
            "https://images.unsplash.com/photo-1472214103451-9374bd1c798e?w=1920&q=85",
            "https://images.unsplash.com/photo-1501854140801-50d01698950b?w=1920&q=85",
            "https://images.unsplash.com/photo-1497436072909-60f360e1d4b1?w=1920&q=85",
            "https://images.unsplash.com/photo-1470071459604-3b5ec3a7fe05?w=1920&q=85",
            "https://images.unsplash.com/photo-1469474968028-56623f02e42e?w=1920&q=85",
            "https://images.unsplash.com/photo-1500382017468-9049fed747ef?w=1920&q=85",
            "https://images.unsplash.com/photo-1475924156734-496f6cac6ec1?w=1920&q=85",
            "https://images.unsplash.com/photo-1494500764479-0c8f2919a3d8?w=1920&q=85",
            "https://images.unsplash.com/photo-1490750967868-88aa4486c946?w=1920&q=85",
            "https://images.unsplash.com/photo-1462275646964-a0e3386b89fa?w=1920&q=85",
            "https://images.unsplash.com/photo-1490750967868-88aa4486c946?w=1920&q=85",
            "https://images.unsplash.com/photo-1441974231531-c6227db76b6e?w=1920&q=85",
            "https://images.unsplash.com/photo-1501004318641-b39e6451bec6?w=1920&q=85",
            "https://images.unsplash.com/photo-1550684848-fac1c5b4e853?w=1920&q=85",
            "https://images.unsplash.com/photo-1557682250-33bd709cbe85?w=1920&q=85",
            "https://images.unsplash.com/photo-1579546929518-9e396f3cc809?w=1920&q=85",
            "https://images.unsplash.com/photo-1558591710-4b4a1ae0f04d?w=1920&q=85",
            "https://images.unsplash.com/photo-1618005182384-a83a8bd57fbe?w=1920&q=85"
        };

        public WallpaperManager()
        {
            // Everything lives under LocalApplicationData\FocusLock, and User is a subfolder of
            // Wallpapers.
            _appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FocusLock");
            _wallpaperFolder = Path.Combine(_appDataPath, "Wallpapers");
            _userImagesFolder = Path.Combine(_wallpaperFolder, "User");
            _images = new List<WallpaperImage>();
            _random = new Random();
            _currentIndex = -1;
            
            // Folders are created first because the loaders write into them.
            InitializeFolders();
            EnsureBuiltInWallpapers();
            LoadImages();
        }

        private void EnsureBuiltInWallpapers()
        {
        }

        public void InitializeBuiltInWallpapers()
        {
            // 重新加载壁纸
            LoadImages();
        }

        private void GenerateDefaultWallpapers()
        {
            // 生成 22 张默认的渐变壁纸
            Color[,] gradients = new Color[22, 2]
            {
                // 蓝色系
                { Color.FromArgb(15, 32, 39), Color.FromArgb(32, 58, 67) },      // 深蓝
                { Color.FromArgb(44, 62, 80), Color.FromArgb(52, 73, 94) },      // 墨蓝
                { Color.FromArgb(25, 55, 95), Color.FromArgb(45, 85, 135) },      // 天蓝
                { Color.FromArgb(20, 40, 80), Color.FromArgb(40, 70, 120) },      // 皇家蓝
                // 紫色系
                { Color.FromArgb(48, 25, 52), Color.FromArgb(86, 45, 90) },       // 深紫
                { Color.FromArgb(60, 30, 70), Color.FromArgb(100, 50, 110) },    // 紫罗兰
                { Color.FromArgb(40, 20, 60), Color.FromArgb(70, 40, 90) },        // 靛紫
                // 绿色系
                { Color.FromArgb(20, 45, 35), Color.FromArgb(35, 75, 55) },      // 森林绿
                { Color.FromArgb(25, 55, 45), Color.FromArgb(45, 95, 75) },      // 墨绿
                { Color.FromArgb(30, 60, 40), Color.FromArgb(50, 100, 60) },     // 翠绿
                { Color.FromArgb(15, 50, 35), Color.FromArgb(30, 85, 60) },        // 深绿
                // 暖色系
                { Color.FromArgb(60, 25, 35), Color.FromArgb(100, 45, 55) },    // 酒红
                { Color.FromArgb(70, 35, 50), Color.FromArgb(110, 55, 80) },     // 玫红
                { Color.FromArgb(80, 40, 60), Color.FromArgb(120, 65, 95) },    // 莓红
                { Color.FromArgb(70, 45, 25), Color.FromArgb(110, 75, 45) },    // 咖啡色
                { Color.FromArgb(80, 60, 30), Color.FromArgb(120, 95, 50) },   // 金棕
                { Color.FromArgb(60, 50, 25), Color.FromArgb(95, 85, 45) },     // 橄榄色
                // 中性色系
                { Color.FromArgb(45, 35, 30), Color.FromArgb(75, 60, 50) },      // 深灰棕
                { Color.FromArgb(50, 40, 35), Color.FromArgb(85, 70, 60) },     // 灰棕
                { Color.FromArgb(35, 35, 40), Color.FromArgb(60, 60, 70) },      // 深灰蓝
                { Color.FromArgb(40, 45, 50), Color.FromArgb(65, 75, 85) },    // 铁灰
                { Color.FromArgb(30, 35, 45), Color.FromArgb(55, 65, 80) },     // 深青灰
            };

            for (int i = 0; i < gradients.GetLength(0); i++)
            {
                // A failure stops only this gradient. The others are still generated.
                try
                {
                    string filename = "wallpaper" + (i + 1).ToString("D2") + ".jpg";
                    string filePath = Path.Combine(_wallpaperFolder, filename);

                    // An existing generated file is reused under the same name the Wallpapers scan
                    // would give it, so it is not added twice.
                    if (File.Exists(filePath)) { _images.Add(new WallpaperImage("wallpaper" + (i + 1).ToString("D2"), filePath, "Generated")); continue; }

                    using (Bitmap bitmap = new Bitmap(1920, 1080))
                    {
                        using (Graphics g = Graphics.FromImage(bitmap))
                        {
                            // 交替使用垂直和水平渐变
                            var mode = (i % 2 == 0) 
                                ? System.Drawing.Drawing2D.LinearGradientMode.Vertical 
                                : System.Drawing.Drawing2D.LinearGradientMode.Horizontal;
                            
                            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                                new Rectangle(0, 0, 1920, 1080),
                                gradients[i, 0],
                                gradients[i, 1],
                                mode))
                            {
                                g.FillRectangle(brush, 0, 0, 1920, 1080);
                            }
                        }

                        var encoder = GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg);
                        // When no codec matches, the image is saved as JPEG with default settings.
                        if (encoder != null)
                        {
                            var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
                            // Quality is on a 0..100 scale.
                            encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                                System.Drawing.Imaging.Encoder.Quality, 85L);
                            bitmap.Save(filePath, encoder, encoderParams);
                        }
                        else
                        {
                            bitmap.Save(filePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                        }

                        _images.Add(new WallpaperImage("wallpaper" + (i + 1).ToString("D2"), filePath, "Generated"));
                    }
                }
                catch { }
            }
        }

        private System.Drawing.Imaging.ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format)
        {
            var codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders();
            foreach (var codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        private void InitializeFolders()
        {
            if (!Directory.Exists(_appDataPath))
                Directory.CreateDirectory(_appDataPath);

            if (!Directory.Exists(_wallpaperFolder))
                Directory.CreateDirectory(_wallpaperFolder);

            if (!Directory.Exists(_userImagesFolder))
                Directory.CreateDirectory(_userImagesFolder);
        }

        private string GetResourcesPath()
        {
            try
            {
                // Any failure yields null, which LoadImages treats as no Resources folder.
                string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return Path.Combine(exeDir, "Resources");
            }
            catch
            {
                return null;
            }
        }

        private void ExtractResourceDll(string dllPath)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var resourceNames = assembly.GetManifestResourceNames();
                
                foreach (var resourceName in resourceNames)
                {
                    // The first resource whose name ends with this file name is written to
                    // dllPath. With no match nothing is written, and the caller returns false.
                    if (resourceName.EndsWith("FocusLockResources.dll", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var stream = assembly.GetManifestResourceStream(resourceName))
                        {
                            if (stream != null)
                            {
                                var buffer = new byte[stream.Length];
                                stream.Read(buffer, 0, (int)stream.Length);
                                File.WriteAllBytes(dllPath, buffer);
                                break;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        private bool LoadWallpapersFromResourceDll()
        {
            // 尝试从FocusLockResources.dll加载壁纸
            try
            {
                string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // 优先检查AppData
                string dllPath = Path.Combine(_appDataPath, "FocusLockResources.dll");
                
                // 如果AppData没有DLL，检查exe目录
                if (!File.Exists(dllPath) && File.Exists(Path.Combine(exeDir, "FocusLockResources.dll")))
                {
                    dllPath = Path.Combine(exeDir, "FocusLockResources.dll");
                }
                
                // When neither copy exists, dllPath still points at AppData, so extraction writes
                // there.
                if (!File.Exists(dllPath))
                {
                    // 没有DLL，尝试从嵌入资源提取
                    ExtractResourceDll(dllPath);
                }
                
                if (!File.Exists(dllPath))
                {
                    return false;
                }

                // The DLL is loaded into the process, and only its manifest resources are read.
                Assembly resourceAssembly = Assembly.LoadFrom(dllPath);
                string[] resourceNames = resourceAssembly.GetManifestResourceNames();
                
                foreach (string resourceName in resourceNames)
                {
                    if (resourceName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // The name is the resource name minus its final extension:
                            // "A.B.pic.jpg" becomes "A.B.pic", which is also the file name on
                            // disk.
                            string wallpaperName = Path.GetFileNameWithoutExtension(resourceName);
                            string destPath = Path.Combine(_wallpaperFolder, wallpaperName + ".jpg");
                            
                            // An extracted file already on disk is reused without being rewritten.
                            if (File.Exists(destPath))
                            {
                                _images.Add(new WallpaperImage(wallpaperName, destPath, "BuiltIn"));
                                continue;
                            }
                            
                            using (Stream stream = resourceAssembly.GetManifestResourceStream(resourceName))
                            {
                                if (stream != null)
                                {
                                    byte[] buffer = new byte[stream.Length];
                                    stream.Read(buffer, 0, (int)stream.Length);
                                    File.WriteAllBytes(destPath, buffer);
                                    
                                    _images.Add(new WallpaperImage(wallpaperName, destPath, "BuiltIn"));
                                }
                            }
                        }
                        catch { }
                    }
                }
                
                // LoadImages has just cleared the list, so true means this DLL gave at least one
                // image.
                return _images.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        private void LoadImages()
        {
            // Clearing drops any DateUsed marks and entries added since the last load. Only files
            // on disk come back.
            _images.Clear();
            
            // 优先从嵌入资源DLL加载（EXE可用）
            bool loadedFromDll = LoadWallpapersFromResourceDll();
            
            // 如果DLL没有加载到图片，尝试从Resources文件夹加载（开发调试用）
            if (!loadedFromDll)
            {
                // The Resources folder beside the executable is read only when the DLL gave no
                // images.
                string resourcesPath = GetResourcesPath();
                bool resourcesExist = !string.IsNullOrEmpty(resourcesPath) && Directory.Exists(resourcesPath);
                
                // 如果Resources存在，添加其中的图片
                if (resourcesExist)
                {
                    string[] resourcesFiles = Directory.GetFiles(resourcesPath, "*.jpg");
                    foreach (string filePath in resourcesFiles)
                    {
                        try
                        {
                            FileInfo fileInfo = new FileInfo(filePath);
                            // Files of 10240 bytes or less are skipped, the same floor used for
                            // the other folders.
                            if (fileInfo.Length > 10240)
                            {
                                string name = Path.GetFileNameWithoutExtension(filePath);
                                _images.Add(new WallpaperImage(name, filePath, "BuiltIn"));
                            }
                    }
                    catch { }
                    }
                }
            }
            
            // 如果仍然没有壁纸，生成默认的渐变壁纸
            if (_images.Count == 0)
            {
                // Gradients are generated only when neither the DLL nor the Resources folder
                // produced anything.
                GenerateDefaultWallpapers();
            }
            
            // 添加Wallpapers目录中的图片（用户下载或应用目录）
            if (Directory.Exists(_wallpaperFolder))
            {
                string[] wallpaperFiles = Directory.GetFiles(_wallpaperFolder, "*.jpg");
                foreach (string filePath in wallpaperFiles)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(filePath);
                        // 确保文件不是空文件（排除损坏的文件）
                        if (fileInfo.Length > 10240) // 至少10KB
                        {
                            string name = Path.GetFileNameWithoutExtension(filePath);
                            
                            // 检查是否已存在（避免重复，按文件名匹配）
                            bool exists = _images.Any(img => img.Name == name);
                            if (!exists)
                            {
                                // The source comes from the prefixes written by the Bing and
                                // Spotlight routines. Anything else, including preset files
                                // reloaded from disk, is labelled Downloaded.
                                string source = name.StartsWith("Bing_") ? "Bing" : 
                                               name.StartsWith("Spotlight_") ? "WindowsSpotlight" : "Downloaded";
                                _images.Add(new WallpaperImage(name, filePath, source));
                            }
                        }
                    }
                    catch { }
                }
            }

            // 添加User目录的图片
            if (Directory.Exists(_userImagesFolder))
            {
                // GetFiles searches only the top directory, so the Wallpapers scan above never
                // sees this subfolder. User files are not matched by name, so a user file named
                // like a built-in one is listed twice.
                string[] userFiles = Directory.GetFiles(_userImagesFolder, "*.jpg");
                foreach (string filePath in userFiles)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(filePath);
                        if (fileInfo.Length > 10240)
                        {
                            string name = Path.GetFileNameWithoutExtension(filePath);
                            _images.Add(new WallpaperImage(name, filePath, "User"));
                        }
                    }
                    catch { }
                }
                
                // 同时支持png格式
                string[] userPngFiles = Directory.GetFiles(_userImagesFolder, "*.png");
                foreach (string filePath in userPngFiles)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(filePath);
                        if (fileInfo.Length > 10240)
                        {
                            string name = Path.GetFileNameWithoutExtension(filePath);
                            _images.Add(new WallpaperImage(name, filePath, "User"));
                        }
                    }
                    catch { }
                }
                
                // 支持bmp格式
                string[] userBmpFiles = Directory.GetFiles(_userImagesFolder, "*.bmp");
                foreach (string filePath in userBmpFiles)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(filePath);
                        if (fileInfo.Length > 10240)
                        {
                            string name = Path.GetFileNameWithoutExtension(filePath);
                            _images.Add(new WallpaperImage(name, filePath, "User"));
                        }
                    }
                    catch { }
                }
            }
        }

        public WallpaperImage GetTodayWallpaper()
        {
            if (_images.Count == 0)
                return null;

            // 优先使用未使用过的图片
            var unusedImages = _images.Where(i => !i.DateUsed.HasValue).ToList();
            if (unusedImages.Count > 0)
            {
                // Images whose DateUsed has no value are preferred, so each is shown once before
                // any repeats.
                int randomIndex = _random.Next(unusedImages.Count);
                unusedImages[randomIndex].DateUsed = DateTime.Now;
                return unusedImages[randomIndex];
            }

            // 如果所有图片都使用过，随机选择一张
            int idx = _random.Next(_images.Count);
            _images[idx].DateUsed = DateTime.Now;
            return _images[idx];
        }

        public WallpaperImage GetNextWallpaper()
        {
            if (_images.Count == 0)
                return null;

            // _currentIndex starts at -1, so the first call returns index 0. The modulo keeps the
            // index valid after the list shrinks: index 7 with 5 images left gives 8 % 5 = 3.
            _currentIndex = (_currentIndex + 1) % _images.Count;
            _images[_currentIndex].DateUsed = DateTime.Now;
            return _images[_currentIndex];
        }

        public void AddUserImage(string sourcePath)
        {
            string filename = Path.GetFileName(sourcePath);
            string destPath = Path.Combine(_userImagesFolder, filename);
            
            int counter = 1;
            string nameWithoutExt = Path.GetFileNameWithoutExtension(filename);
            string ext = Path.GetExtension(filename);
            
            // If photo.jpg is taken, photo_1.jpg is tried, then photo_2.jpg and so on.
            while (File.Exists(destPath))
            {
                destPath = Path.Combine(_userImagesFolder, nameWithoutExt + "_" + counter + ext);
                counter++;
            }
            
            // A failed copy throws to the caller. The list is only updated after the copy
            // succeeds.
            File.Copy(sourcePath, destPath);
            // The image is added whatever its size or extension. LoadImages only picks up .jpg,
            // .png and .bmp files over 10 KB, so other files drop out on the next reload.
            _images.Add(new WallpaperImage(Path.GetFileNameWithoutExtension(destPath), destPath, "User"));
        }

        public void RemoveImage(WallpaperImage image)
        {
            // The file is deleted for any source, not only user images. The list entry is removed
            // even if the file is already gone.
            if (File.Exists(image.Path))
                File.Delete(image.Path);
            _images.Remove(image);
        }

        public List<WallpaperImage> GetAllWallpapers()
        {
            // Same live list as Images.
            return _images;
        }

        // 下载Bing每日图片
        public void DownloadBingWallpapers(int count = 8)
        {
            try
            {
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        // Bing API 获取图片信息
                        string apiUrl = string.Format("https://www.bing.com/HPImageArchive.aspx?format=js&idx={0}&n=1&mkt=zh-CN", i);
                        
                        using (WebClient client = new WebClient())
                        {
                            client.Encoding = Encoding.UTF8;
                            string json = client.DownloadString(apiUrl);
                            
                            // 解析 JSON 获取图片 URL
                            int urlStart = json.IndexOf("\"url\":\"");
                            // Only the first "url" field in the response is read. The offset of 7
                            // is the length of the "url":" prefix.
                            if (urlStart > 0)
                            {
                                urlStart += 7;
                                int urlEnd = json.IndexOf("\"", urlStart);
                                string imageUrl = json.Substring(urlStart, urlEnd - urlStart);
                                
                                if (!imageUrl.StartsWith("http"))
                                    imageUrl = "https://www.bing.com" + imageUrl;
                                
                                // 提取日期作为文件名
                                int dateStart = json.IndexOf("\"startdate\":\"");
                                // Today's date is the fallback name when startdate is missing, so
                                // two such responses map to the same file and the second is
                                // skipped.
                                string dateStr = DateTime.Now.ToString("yyyyMMdd");
                                if (dateStart > 0)
                                {
                                    // 13 is the length of the "startdate":" prefix.
                                    dateStart += 13;
                                    int dateEnd = json.IndexOf("\"", dateStart);
                                    dateStr = json.Substring(dateStart, dateEnd - dateStart);
                                }
                                
                                string filename = string.Format("Bing_{0}.jpg", dateStr);
                                string destPath = Path.Combine(_wallpaperFolder, filename);
                                
                                // continue also skips the 500 ms pause below.
                                if (File.Exists(destPath))
                                    continue;

                                client.DownloadFile(imageUrl, destPath);
                                _images.Add(new WallpaperImage(filename, destPath, "Bing"));
                            }
                        }
                    }
                    catch { }
                    
                    Thread.Sleep(500);
                }
            }
            catch { }
        }

        // 复制Windows聚焦图片
        public void CopyWindowsSpotlightImages()
        {
            try
            {
                string spotlightPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Packages", "Microsoft.Windows.ContentDeliveryManager_cw5n1h2txyewy", 
                    "LocalState", "Assets");
                
                // Returns without changes when the folder is absent.
                if (!Directory.Exists(spotlightPath)) return;
                
                string[] files = Directory.GetFiles(spotlightPath);
                foreach (string file in files)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        // Files of 100 KB or less are skipped.
                        if (fileInfo.Length > 102400) // 大于100KB
                        {
                            // The copy gets a .jpg name so the "*.jpg" scan in LoadImages picks it
                            // up on later loads as WindowsSpotlight.
                            string filename = "Spotlight_" + Path.GetFileName(file) + ".jpg";
                            string destPath = Path.Combine(_wallpaperFolder, filename);
                            
                            if (!File.Exists(destPath))
                            {
                                File.Copy(file, destPath);
                                _images.Add(new WallpaperImage(filename, destPath, "WindowsSpotlight"));
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // 下载预设高质量风景图片
        public void DownloadPresetImages(int count = 10)
        {
            try
            {
                int downloaded = 0;
                
                foreach (string url in _presetImageUrls)
                {
                    try
                    {
                        // 生成文件名（按网址的序号，已有的文件不挡住后面的网址）
                        string filename = "Preset_" + Array.IndexOf(_presetImageUrls, url).ToString("D2") + ".jpg";
                        string destPath = Path.Combine(_wallpaperFolder, filename);
                        
                        // 如果已存在则不下载
                        if (!File.Exists(destPath))
                        {
                            using (WebClient client = new WebClient())
                            {
                                client.DownloadFile(url, destPath);
                                _images.Add(new WallpaperImage(filename, destPath, "Preset"));
                            }
                            
                            downloaded++;
                            if (downloaded >= count)
                                break;
                        }
                            
                        // 避免请求过快
                        Thread.Sleep(300);
                    }
                    catch { }
                }
            }
            catch { }
        }

        // 判断是否已经初始化过图片下载
        private bool IsImagesInitialized()
        {
            // Only the marker's presence is checked. The date written into it is never read.
            string markerFile = Path.Combine(_wallpaperFolder, ".initialized");
            return File.Exists(markerFile);
        }

        // 标记已完成初始化
        private void MarkImagesInitialized()
        {
            try
            {
                string markerFile = Path.Combine(_wallpaperFolder, ".initialized");
                File.WriteAllText(markerFile, DateTime.Now.ToString("yyyy-MM-dd"));
            }
            catch { }
        }

        public void EnsureMinimumImages(int minCount = 50)
        {
            // Work is skipped only when the marker exists and at least 10 images are loaded. The
            // marker alone is not enough.
            if (IsImagesInitialized() && _images.Count >= 10)
                return;
                
            EnsureMinimumImagesWithProgress(minCount, null);
            MarkImagesInitialized();
        }

        public void EnsureMinimumImagesWithProgress(int minCount, Action<int> progressCallback)
        {
            // The same check as EnsureMinimumImages. When skipping, the callback still gets 100 so
            // a waiting UI can finish.
            if (IsImagesInitialized() && _images.Count >= 10)
            {
                if (progressCallback != null)
                    progressCallback(100);
                return;
            }
            
            int startCount = _images.Count;
            
            // 1. 首先复制Windows聚焦图片（无需网络）
            CopyWindowsSpotlightImages();
            ReportProgress(progressCallback, startCount, _images.Count, minCount);
            
            // 2. 如果还不够，下载Bing每日图片
            if (_images.Count < minCount)
            {
                // Bing requests are capped at 8: minCount 50 with 45 images asks for 5.
                int needBing = Math.Min(8, minCount - _images.Count);
                DownloadBingWallpapers(needBing);
                ReportProgress(progressCallback, startCount, _images.Count, minCount);
            }
            
            // 3. 如果还不够，下载预设风景图片
            if (_images.Count < minCount)
            {
                int need = minCount - _images.Count;
                // Capped at the number of preset URLs.
                int toDownload = Math.Min(need, _presetImageUrls.Length);
                DownloadPresetImagesWithProgress(toDownload, progressCallback, startCount, minCount);
            }
            
            if (progressCallback != null)
            {
                progressCallback(100); // 完成
            }
            
            // The download methods swallow their errors, so the marker is written even when every
            // download failed. Later calls then skip as long as 10 images are loaded.
            MarkImagesInitialized();
        }

        private void ReportProgress(Action<int> callback, int startCount, int currentCount, int targetCount)
        {
            if (callback != null)
            {
                // Example: start 12, target 50, current 31 gives 19 / 38 * 100 = 50. The result is
                // clamped to 0..100 before the callback sees it.
                int progress = (int)(((double)(currentCount - startCount) / (targetCount - startCount)) * 100);
                progress = Math.Min(Math.Max(progress, 0), 100);
                callback(progress);
            }
        }

        private void DownloadPresetImagesWithProgress(int count, Action<int> progressCallback, int startCount, int targetCount)
        {
            try
            {
                int downloaded = 0;
                int totalUrls = _presetImageUrls.Length;
                
                // The loop stops after count new entries or at the end of the URL list. Each URL
                // has its own file name by its index; a failed download leaves downloaded
                // unchanged.
                for (int i = 0; i < totalUrls && downloaded < count; i++)
                {
                    try
                    {
                        string filename = "Preset_" + i.ToString("D2") + ".jpg";
                        string destPath = Path.Combine(_wallpaperFolder, filename);
                        
                        if (!File.Exists(destPath))
                        {
                            using (WebClient client = new WebClient())
                            {
                                client.DownloadFile(_presetImageUrls[i], destPath);
                                _images.Add(new WallpaperImage(filename, destPath, "Preset"));
                                downloaded++;
                                
                                // 报告进度
                                if (progressCallback != null)
                                {
                                    // Progress is the share of the gap between the start count and
                                    // the target that has been filled. The cap of 99 means only
                                    // the caller's final report reaches 100.
                                    int progress = (int)(((double)(_images.Count - startCount) / (targetCount - startCount)) * 100);
                                    progress = Math.Min(Math.Max(progress, 0), 99);
                                    progressCallback(progress);
                                }
                            }
                        }
                        else if (!_images.Any(img => img.Path == destPath))
                        {
                            _images.Add(new WallpaperImage(filename, destPath, "Preset"));
                            downloaded++;
                        }
                    }
                    catch { }
                    
                    // The 200 ms pause runs after every URL, including failed ones, to space out
                    // requests.
                    Thread.Sleep(200);
                }
            }
            catch { }
        }
    }
}
