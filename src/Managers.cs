/*
 * Hosts a page animation offscreen, drives page-to-page navigation, and animates the handover
 * between pages in a WPF window. AnimationManager loads an HTML/CreateJS animation into a hidden
 * WinForms WebBrowser, adds script functions it later calls by name, polls a frame counter with a
 * timer and copies each new frame into a WPF Image through GDI and a WriteableBitmap.
 * NavigationManager drives a Frame with its own stack of relative page paths and records whether
 * the last move was forward (1), back (-1) or a refresh (0). TransitionManager listens to the
 * content Frame's events in the order Navigating, LoadCompleted, LayoutUpdated, ContentRendered,
 * then timer ticks. It snapshots the outgoing page, waits until AnimationManager reports ready,
 * and slides and fades the new page in along the recorded direction. All state is static, and the
 * AnimationManager and NavigationManager calls do nothing until their Initialize has run.
 */
#pragma warning disable 1591

namespace Intel.DS.CameraCalibrator {
    
    
    /// <summary>
    /// AnimationManager
    /// </summary>
    public class AnimationManager {
        
        /// <summary>
        /// Single instance created by Initialize; every public static method checks it and does
        /// nothing, or returns false, while it is null.
        /// </summary>
        private static AnimationManager s_animationManager;
        
        /// <summary>
        /// Render-priority timer that polls the script's frame counter; only StartAnimation starts
        /// it, and only once a document has been assigned.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_animationTimer;
        
        /// <summary>
        /// Recreated by every LoadAnimation and disposed by ClearAnimation; its pixels reach the
        /// screen only through RenderWebBrowserToBitmapSource.
        /// </summary>
        private System.Windows.Forms.WebBrowser m_webBrowser;
        
        /// <summary>
        /// True once a document has been assigned to the browser; together with m_documentCompleted
        /// it gates every InvokeScript call.
        /// </summary>
        private bool m_animationLoaded;
        
        /// <summary>
        /// Set by the DocumentCompleted handler; the injected script functions can be invoked only
        /// after this.
        /// </summary>
        private bool m_documentCompleted;
        
        /// <summary>
        /// Frame counter value last rendered; reset to 0 to match the script's initial frameNumber,
        /// so the first counted tick (value 1) triggers a render.
        /// </summary>
        private int m_lastFrameNumber;
        
        /// <summary>
        /// Target supplied through SetImage; RenderImage does nothing until it is set.
        /// </summary>
        private System.Windows.Controls.Image m_image;
        
        /// <summary>
        /// WPF copy handed to m_image, reused across frames and recreated together with m_bitmap
        /// only when the browser size changes.
        /// </summary>
        private System.Windows.Media.Imaging.WriteableBitmap m_writableBitmap;
        
        /// <summary>
        /// GDI surface the browser draws into; disposed and replaced when the size changes, kept
        /// across ClearAnimation.
        /// </summary>
        private System.Drawing.Bitmap m_bitmap;
        
        [System.Runtime.InteropServices.DllImportAttribute("gdi32.dll")]
        public static extern bool DeleteObject(System.IntPtr hObject);
        
        /// <summary>
        /// The timer is created here but left stopped until StartAnimation.
        /// </summary>
        private AnimationManager() {
            this.m_animationTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
            this.m_animationTimer.Tick += new System.EventHandler(this.AnimationTimer_Tick);
            // A 10 ms interval polls about 100 times a second, several times per frame of the 24
            // fps script, so most ticks find no new frame.
            this.m_animationTimer.Interval = new System.TimeSpan(0, 0, 0, 0, 10);
        }
        
        /// <summary>
        /// Repeated calls keep the first instance.
        /// </summary>
        public static void Initialize() {
            if ((s_animationManager == null)) {
                s_animationManager = new AnimationManager();
            }
        }
        
        /// <summary>
        /// Tries loose .html files first, then embedded resources; true means a document was
        /// assigned, not that it is ready, so callers poll IsAnimationReady. On false nothing
        /// remains loaded.
        /// </summary>
        public static bool LoadAnimation(string animationName, int width, int height) {
            if ((s_animationManager != null)) {
                // Clearing first stops the timer and disposes the previous browser, so a failed
                // load never leaves the old animation running.
                ClearAnimation();
                s_animationManager.m_webBrowser = new System.Windows.Forms.WebBrowser();
                s_animationManager.m_webBrowser.DocumentCompleted += s_animationManager.webBrowser_DocumentCompleted;
                s_animationManager.m_animationLoaded = false;
                s_animationManager.m_documentCompleted = false;
                // The browser is sized in device pixels: width 400 at a scale of 1.25 gives 500.
                double scale = Utils.GetDPIScale();
                s_animationManager.m_webBrowser.Width = ((int)(System.Math.Round((width * scale))));
                s_animationManager.m_webBrowser.Height = ((int)(System.Math.Round((height * scale))));
                try {
                    System.Collections.Generic.List<string> animationFiles = new System.Collections.Generic.List<string>();
                    // Resolved against the process's current directory, not the executable's
                    // folder.
                    string animationPath = (System.IO.Directory.GetCurrentDirectory() + "\\anim\\");
                    if (System.IO.Directory.Exists(animationPath)) {
                        // The file name is lowercased before comparing but animationName is not,
                        // so only a lowercase animationName can match; e.g. "Intro" matches
                        // nothing, while "intro" matches "Intro2.html".
                        animationFiles = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(System.IO.Directory.EnumerateFiles(animationPath), new System.Func<string, string>(System.IO.Path.GetFileName)), (string file) => {
                                    return (file.ToLower().StartsWith(animationName) && file.ToLower().EndsWith(".html"));
                                }));
                    }
                    if ((animationFiles.Count > 0)) {
                        // Sorting then taking Last picks the greatest name in sort order: given
                        // walk_a.html and walk_b.html, walk_b.html is loaded.
                        animationFiles.Sort();
                        string animation = "";
                        using (System.IO.StreamReader reader = new System.IO.StreamReader((animationPath + System.Linq.Enumerable.Last(animationFiles)))) {
                            animation = reader.ReadToEnd();
                        }
                        // These unscaled sizes are baked into the script as literals; waitForStage
                        // divides body.clientWidth by them, e.g. 600 / 400 gives 1.5 and a
                        // 600px-wide CSS canvas, while a scale below 1 instead shrinks the
                        // canvas's own pixel size.
                        int displayWidth = width;
                        int displayHeight = height;
                        // The header, compatibility meta tag and base element go in front of the
                        // animation markup, in that order, and the script is appended after it.
                        string header = "<!-- saved from url=(0016)http://localhost -->\r\n";
                        string compatibilityView = "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"/>";
                        // Because the page is loaded from a string, the base element makes the
                        // animation's relative script and image references resolve inside the anim
                        // folder.
                        string baseElement = (("<base href=\"file:///" 
                                    + (animationPath + "\" />")));
                        // The appended script defines the functions C# calls by name:
                        // getFrameNumber, isAnimationReady, startAnimation (24 fps) and
                        // slowAnimation (1 fps). On body load it strips margins, scrolling and the
                        // context menu, calls the animation's own init(), starts at 1 fps and
                        // counts unpaused ticks. It then polls until the global stage exists,
                        // sizes the canvas and only then shows it. The animation must supply a
                        // canvas with id canvas, init() and stage.
                        string footer = "\r\n<script type=\"text/javascript\">var canvas = document.getElementById(\"canvas\");" 
                                    + "canvas.style.display = \'none\';" 
                                    + "document.body.style.backgroundColor = \"#E8EFF1\";" 
                                    + "var frameNumber = 0;" 
                                    + "function getFrameNumber(){" 
                                    + "  return frameNumber;" 
                                    + "}" 
                                    + "function onFrame(event){" 
                                    + "  if (!event.paused) {" 
                                    + "    frameNumber++;" 
                                    + "  }" 
                                    + "}" 
                                    + "function isAnimationReady(){" 
                                    + "  return canvas.style.display == \'block\';" 
                                    + "}" 
                                    + "function startAnimation(){" 
                                    + "  createjs.Ticker.setFPS(24);" 
                                    + "}" 
                                    + "function slowAnimation(){" 
                                    + "  createjs.Ticker.setFPS(1);" 
                                    + "}" 
                                    + "function addAnimationListener(){" 
                                    + "  createjs.Ticker.addEventListener(\"tick\", onFrame);" 
                                    + "}" 
                                    + "function wpfSetup(){" 
                                    + "  document.body.style.marginLeft = \"0px\";" 
                                    + "  document.body.style.marginTop = \"0px\";" 
                                    + "  document.body.style.marginRight = \"0px\";" 
                                    + "  document.body.style.marginBottom = \"0px\";" 
                                    + "  document.body.style.overflow = \"hidden\";" 
                                    + "  document.body.style.backgroundColor = \"#E8EFF1\";" 
                                    + "  document.body.oncontextmenu = function () { return false; };" 
                                    + "  canvas.style.backgroundColor = \"#E8EFF1\";" 
                                    + "  init();" 
                                    + "  slowAnimation();" 
                                    + "  addAnimationListener();" 
                                    + "  setTimeout(waitForStage, 100);" 
                                    + "}" 
                                    + "document.body.onload = wpfSetup;" 
                                    + "function waitForStage(){" 
                                    + "  if (stage) {\t var scale = document.body.clientWidth / " 
                                    + displayWidth 
                                    + ";" 
                                    + "    if (scale < 1) {" 
                                    + "      canvas.width = Math.round(scale * " 
                                    + displayWidth 
                                    + ");" 
                                    + "      canvas.height = Math.round(scale * " 
                                    + displayHeight 
                                    + ");" 
                                    + "    } else {" 
                                    + "      canvas.style.width = Math.round(scale * " 
                                    + displayWidth 
                                    + ") + \"px\";" 
                                    + "      canvas.style.height = Math.round(scale * " 
                                    + displayHeight 
                                    + ") + \"px\";" 
                                    + "    }\t stage.update();" 
                                    + "    canvas.style.display = \'block\';" 
                                    + "  } else {" 
                                    + "    setTimeout(waitForStage, 1);" 
                                    + "  }" 
                                    + "}</script>";
                        // Both gate flags must be true before any script call; m_documentCompleted
                        // becomes true later, from the browser's DocumentCompleted event.
                        s_animationManager.m_animationLoaded = true;
                        s_animationManager.m_lastFrameNumber = 0;
                        // Assigning DocumentText starts an asynchronous load, which is why
                        // completion is tracked separately.
                        s_animationManager.m_webBrowser.DocumentText = ((((header 
                                        + (compatibilityView 
                                        + (baseElement + animation))) 
                                        + footer)));
                        return true;
                    } else {
                        // Fallback when no loose file matched: search the assembly's compiled WPF
                        // resources.
                        System.Reflection.Assembly thisExe;
                        thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                        string animationResourceFileName = null;
                        string createjsResourceFileName = null;
                        // WPF pages and content files are compiled into the resource set named
                        // after the assembly plus .g.resources.
                        string resourceName = (thisExe.GetName().Name + ".g.resources");
                        using (System.IO.Stream stream = thisExe.GetManifestResourceStream(resourceName))
                        using (System.Resources.ResourceReader reader = new System.Resources.ResourceReader(stream)) {
                            // Keys are copied to an array and scanned. The loop stops once both a
                            // createjs.js key and a key containing animationName are found; until
                            // then later matches overwrite earlier ones. Contains matches anywhere
                            // in the key, including folder parts.
                            foreach (string resourceKey in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<System.Collections.DictionaryEntry>(reader), (System.Collections.DictionaryEntry entry) => ((string)(entry.Key))))) {
                                if ((resourceKey.Contains("createjs.js") == true)) {
                                    createjsResourceFileName = resourceKey;
                                    if ((animationResourceFileName != null)) {
                                        break;
                                    }
                                }
                                if ((resourceKey.Contains(animationName) == true)) {
                                    animationResourceFileName = resourceKey;
                                    if ((createjsResourceFileName != null)) {
                                        break;
                                    }
                                }
                            }
                        }
                        // Both resources are required; if either is missing the code falls through
                        // to ClearAnimation and returns false.
                        if (((createjsResourceFileName != null) 
                                    && (animationResourceFileName != null))) {
                            s_animationManager.m_animationLoaded = true;
                            s_animationManager.m_lastFrameNumber = 0;
                            string animation = "";
                            string createjs = "";
                            // Application.GetResourceStream reads the same compiled resource by
                            // its key used as a relative Uri.
                            using (System.IO.StreamReader reader = new System.IO.StreamReader(System.Windows.Application.GetResourceStream(new System.Uri(animationResourceFileName, System.UriKind.Relative)).Stream)) {
                                animation = reader.ReadToEnd();
                            }
                            using (System.IO.StreamReader reader = new System.IO.StreamReader(System.Windows.Application.GetResourceStream(new System.Uri(createjsResourceFileName, System.UriKind.Relative)).Stream)) {
                                createjs = reader.ReadToEnd();
                            }
                            // The library is inlined at the placeholder so the page needs no
                            // external file. This path adds no header or footer, so the embedded
                            // page must itself define the functions later called through
                            // InvokeScript.
                            animation = animation.Replace("//{{createjs.js}}", createjs);
                            s_animationManager.m_webBrowser.DocumentText = animation;
                            return true;
                        }
                        // Neither loose files nor both resources were found.
                        ClearAnimation();
                    }
                }
                catch (System.Exception) {
                    // Any failure while reading or assigning leaves nothing loaded and the method
                    // returns false.
                    ClearAnimation();
                }
            }
            return false;
        }
        
        /// <summary>
        /// Returns the manager to its post-Initialize state while keeping m_image and the bitmaps
        /// for reuse; once the browser is null, repeated calls only reset the flags again.
        /// </summary>
        public static void ClearAnimation() {
            if ((s_animationManager != null)) {
                if ((s_animationManager.m_animationTimer != null)) {
                    s_animationManager.m_animationTimer.Stop();
                }
                s_animationManager.m_animationLoaded = false;
                s_animationManager.m_documentCompleted = false;
                s_animationManager.m_lastFrameNumber = 0;
                if ((s_animationManager.m_webBrowser != null)) {
                    // Detaching first keeps the blanking navigation below from reaching the
                    // handler and setting m_documentCompleted back to true.
                    s_animationManager.m_webBrowser.DocumentCompleted -= s_animationManager.webBrowser_DocumentCompleted;
                    s_animationManager.m_webBrowser.DocumentText = "";
                    s_animationManager.m_webBrowser.Dispose();
                    s_animationManager.m_webBrowser = null;
                }
            }
        }
        
        /// <summary>
        /// May be called before or after a load; RenderImage reads it on each frame.
        /// </summary>
        public static void SetImage(System.Windows.Controls.Image image) {
            if ((s_animationManager != null)) {
                s_animationManager.m_image = image;
            }
        }
        
        /// <summary>
        /// The timer starts as soon as a document is assigned, but ticks do nothing until
        /// completion. If the document has not completed yet, the script keeps the 1 fps that
        /// wpfSetup set on load.
        /// </summary>
        public static void StartAnimation() {
            if ((s_animationManager != null)) {
                if ((s_animationManager.m_animationLoaded == true)) {
                    s_animationManager.m_animationTimer.Start();
                }
                if (((s_animationManager.m_documentCompleted == true) 
                            && (s_animationManager.m_animationLoaded == true))) {
                    s_animationManager.m_webBrowser.Document.InvokeScript("startAnimation");
                }
            }
        }
        
        /// <summary>
        /// The script is slowed to 1 fps, not paused, so frameNumber still advances once a second,
        /// but nothing is rendered because the timer is stopped.
        /// </summary>
        public static void StopAnimation() {
            if ((s_animationManager != null)) {
                if (((s_animationManager.m_documentCompleted == true) 
                            && (s_animationManager.m_animationLoaded == true))) {
                    s_animationManager.m_webBrowser.Document.InvokeScript("slowAnimation");
                }
                if ((s_animationManager.m_animationLoaded == true)) {
                    s_animationManager.m_animationTimer.Stop();
                }
            }
        }
        
        /// <summary>
        /// Requires both a target Image and a live browser; the source assigned is normally the
        /// same WriteableBitmap each time, refreshed in place.
        /// </summary>
        public static void RenderImage() {
            if (((s_animationManager != null) 
                        && ((s_animationManager.m_image != null) 
                        && (s_animationManager.m_webBrowser != null)))) {
                s_animationManager.m_image.Source = s_animationManager.RenderWebBrowserToBitmapSource();
            }
        }
        
        /// <summary>
        /// Three outcomes: the script's answer when loaded and completed; true when no browser
        /// exists; otherwise false, including when Initialize never ran.
        /// </summary>
        public static bool IsAnimationReady() {
            if ((s_animationManager != null)) {
                if (((s_animationManager.m_documentCompleted == true) 
                            && (s_animationManager.m_animationLoaded == true))) {
                    // The cast needs the script to return a boolean; isAnimationReady turns true
                    // once waitForStage has shown the canvas.
                    return ((bool)(s_animationManager.m_webBrowser.Document.InvokeScript("isAnimationReady")));
                }
                else {
                    // With no browser, after ClearAnimation or a failed load, there is nothing to
                    // wait for, so callers polling readiness can proceed.
                    if ((s_animationManager.m_webBrowser == null)) {
                        return true;
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Draws the browser's current document into m_bitmap through IViewObject, then copies the
        /// pixels into m_writableBitmap.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource RenderWebBrowserToBitmapSource() {
            int width = this.m_webBrowser.Width;
            int height = this.m_webBrowser.Height;
            if (((width > 0) 
                        && (height > 0))) {
                // Reallocates only when the browser size differs from the cached bitmap, so steady
                // frames reuse both buffers.
                if (((this.m_bitmap == null) 
                            || ((this.m_bitmap.Width != width) 
                            || (this.m_bitmap.Height != height)))) {
                    if ((this.m_bitmap != null)) {
                        this.m_bitmap.Dispose();
                    }
                    this.m_bitmap = new System.Drawing.Bitmap(width, height);
                    this.m_writableBitmap = new System.Windows.Media.Imaging.WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null);
                }
                System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(this.m_bitmap);
                System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, width, height);
                // If the DOM document does not expose IViewObject, nothing is drawn and the
                // previous pixels are returned.
                IViewObject viewObject = (this.m_webBrowser.Document.DomDocument as IViewObject);
                if ((viewObject != null)) {
                    System.IntPtr dc = graphics.GetHdc();
                    try {
                        // Aspect 1 with index -1 asks for the whole content view, drawn into the
                        // device context over rect, with no target device and no continue
                        // callback.
                        viewObject.Draw(1, -1, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, dc, ref rect, ref rect, System.IntPtr.Zero, 0);
                    }
                    finally {
                        // The HDC must be released before GDI+ can lock the bitmap's bits below.
                        graphics.ReleaseHdc(dc);
                    }
                    // Locking as 24bppRgb yields 3 bytes per pixel in blue-green-red byte order,
                    // matching WPF Bgr24, so rows copy unchanged; width 500 gives a stride of 1500
                    // and 300 rows copy 450000 bytes, while width 501 pads the stride to 1504.
                    System.Drawing.Imaging.BitmapData data = this.m_bitmap.LockBits(new System.Drawing.Rectangle(0, 0, this.m_bitmap.Width, this.m_bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    try {
                        this.m_writableBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, this.m_bitmap.Width, this.m_bitmap.Height), data.Scan0, (data.Stride * data.Height), data.Stride, 0, 0);
                    }
                    finally {
                        this.m_bitmap.UnlockBits(data);
                    }
                }
                graphics.Dispose();
            }
            // Returned even when nothing was drawn; this is null if the browser never had a
            // positive size.
            return this.m_writableBitmap;
        }
        
        /// <summary>
        /// On each poll, renders only when the script's counter has moved; at 24 fps and 10 ms
        /// ticks that is about one render per four ticks.
        /// </summary>
        private void AnimationTimer_Tick(object sender, System.EventArgs e) {
            if (((this.m_documentCompleted == true) 
                        && (this.m_animationLoaded == true))) {
                int frameNumber = ((int)(this.m_webBrowser.Document.InvokeScript("getFrameNumber")));
                if ((frameNumber != this.m_lastFrameNumber)) {
                    RenderImage();
                    this.m_lastFrameNumber = frameNumber;
                }
            }
        }
        
        /// <summary>
        /// DocumentCompleted can fire for frames inside the page; only the event whose path matches
        /// the browser's own URL marks the top document complete.
        /// </summary>
        private void webBrowser_DocumentCompleted(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e) {
            if (this.m_webBrowser.Url.AbsolutePath.Equals(e.Url.AbsolutePath)) {
                this.m_documentCompleted = true;
            }
        }
        
        /// <summary>
        /// The COM import binds to the OLE IViewObject identifier; methods are declared in vtable
        /// order, so none may be removed or reordered even though only Draw is called.
        /// </summary>
        [System.Runtime.InteropServices.ComImportAttribute()]
        [System.Runtime.InteropServices.GuidAttribute("0000010d-0000-0000-C000-000000000046")]
        [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        [System.Runtime.InteropServices.ComVisibleAttribute(true)]
        public interface IViewObject {
            
            /// <summary>
            /// PreserveSig returns the HRESULT as an int instead of raising an exception;
            /// RenderWebBrowserToBitmapSource ignores it.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I4)]
            int Draw([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] uint dwDrawAspect, int lindex, System.IntPtr pvAspect, [System.Runtime.InteropServices.In()] System.IntPtr ptd, System.IntPtr hdcTargetDev, System.IntPtr hdcDraw, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref System.Drawing.Rectangle lprcBounds, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref System.Drawing.Rectangle lprcWBounds, System.IntPtr pfnContinue, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] uint dwContinue);
            
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int GetColorSet([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] int dwDrawAspect, int lindex, System.IntPtr pvAspect, [System.Runtime.InteropServices.In()] System.IntPtr ptd, System.IntPtr hicTargetDev, [System.Runtime.InteropServices.Out()] System.IntPtr ppColorSet);
            
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int Freeze([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] int dwDrawAspect, int lindex, System.IntPtr pvAspect, [System.Runtime.InteropServices.Out()] System.IntPtr pdwFreeze);
            
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int Unfreeze([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] int dwFreeze);
            
            void SetAdvise([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] int aspects, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] int advf, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IAdviseSink pAdvSink);
            
            void GetAdvise([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex=0)] int[] paspects, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex=0)] int[] advf, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex=0)] System.Runtime.InteropServices.ComTypes.IAdviseSink[] pAdvSink);
        }
    }

    /// <summary>
    /// NavigationManager
    /// </summary>
    public class NavigationManager {

        /// <summary>
        /// Single instance; every public static method does nothing or returns a default while it
        /// is null.
        /// </summary>
        private static NavigationManager s_navigationManager;

        private System.Windows.Controls.Frame m_navigationFrame;

        /// <summary>
        /// Previously visited paths; only GoToPath pushes and only GoBack pops, so there is no
        /// forward history.
        /// </summary>
        private System.Collections.Generic.Stack<string> m_navigationHistory;

        /// <summary>
        /// Uri string of the page being navigated to, set in Navigating, so it already names the
        /// target before the page loads.
        /// </summary>
        private string m_currentNavigationPath;

        /// <summary>
        /// 1 forward, -1 back, 0 refresh; TransitionManager multiplies its slide offset by this.
        /// </summary>
        private int m_navigationDirection;

        /// <summary>
        /// The constructor hooks the frame's events and assigns the static itself.
        /// </summary>
        private NavigationManager(System.Windows.Controls.Frame navigationFrame) {
            this.m_navigationFrame = navigationFrame;
            this.m_navigationHistory = new System.Collections.Generic.Stack<string>();
            this.m_navigationFrame.Navigating += this.navigationFrame_Navigating;
            this.m_navigationFrame.Navigated += this.navigationFrame_Navigated;
            this.m_navigationFrame.LoadCompleted += this.navigationFrame_LoadCompleted;
            s_navigationManager = this;
        }

        /// <summary>
        /// Only the first frame passed in is used; later calls with another frame are ignored.
        /// </summary>
        public static void Initialize(System.Windows.Controls.Frame navigationFrame) {
            if ((s_navigationManager == null)) {
                s_navigationManager = new NavigationManager(navigationFrame);
            }
        }

        /// <summary>
        /// GoBack
        /// </summary>
        public static void GoBack() {
            // The direction is set before navigating so the transition handlers see -1. Pop throws
            // on an empty stack, so going back needs an earlier GoToPath made while a recorded
            // page was current; GoToPath("A") from no page pushes nothing, then GoToPath("B")
            // pushes "A".
            if ((s_navigationManager != null)) {
                s_navigationManager.m_navigationDirection = -1;
                string path = s_navigationManager.m_navigationHistory.Pop();
                if ((path != null)) {
                    s_navigationManager.m_navigationFrame.Navigate(new System.Uri(path, System.UriKind.Relative));
                }
            }
        }

        /// <summary>
        /// GoToPath
        /// </summary>
        public static void GoToPath(string path) {
            if ((s_navigationManager != null)) {
                s_navigationManager.m_navigationDirection = 1;
                // Health check pages are never pushed, so going back skips them: A, then
                // HealthCheckCalibration, then HealthCheckGood, then C leaves only A on the stack,
                // and GoBack from C returns to A.
                if (((s_navigationManager.m_currentNavigationPath != null) 
                            && (s_navigationManager.m_currentNavigationPath.EndsWith("HealthCheckCalibration.xaml") == false))) {
                    if (((s_navigationManager.m_currentNavigationPath.EndsWith("HealthCheckBad.xaml") == false) 
                                && (s_navigationManager.m_currentNavigationPath.EndsWith("HealthCheckGood.xaml") == false))) {
                        s_navigationManager.m_navigationHistory.Push(s_navigationManager.m_currentNavigationPath);
                    }
                }
                s_navigationManager.m_navigationFrame.Navigate(new System.Uri(path, System.UriKind.Relative));
            }
        }

        /// <summary>
        /// Refresh
        /// </summary>
        public static void Refresh() {
            // On a health check page, refreshing means going back to the page before it (direction
            // -1); any other page reloads in place with direction 0, which slides nothing and only
            // fades.
            if ((s_navigationManager != null)) {
                if ((s_navigationManager.m_currentNavigationPath != null)) {
                    if (((s_navigationManager.m_currentNavigationPath.EndsWith("HealthCheckCalibration.xaml") == true) 
                                || ((s_navigationManager.m_currentNavigationPath.EndsWith("HealthCheckBad.xaml") == true) 
                                || (s_navigationManager.m_currentNavigationPath.EndsWith("HealthCheckGood.xaml") == true)))) {
                        GoBack();
                        return;
                    }
                }
                s_navigationManager.m_navigationDirection = 0;
                s_navigationManager.m_navigationFrame.Refresh();
            }
        }

        /// <summary>
        /// GetCurrentPath
        /// </summary>
        public static string GetCurrentPath() {
            if ((s_navigationManager != null)) {
                return s_navigationManager.m_currentNavigationPath;
            }
            // Returns "" only when uninitialized; an initialized manager before its first
            // navigation returns null.
            return "";
        }

        /// <summary>
        /// GetDirection
        /// </summary>
        public static int GetDirection() {
            if ((s_navigationManager != null)) {
                return s_navigationManager.m_navigationDirection;
            }
            return 0;
        }

        private void navigationFrame_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e) {
            // A relative Uri's string is the path as passed to Navigate, so the EndsWith checks
            // compare against the caller's own strings.
            this.m_currentNavigationPath = e.Uri.ToString();
        }

        private void navigationFrame_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e) {
            // Removing each journal entry keeps the frame's built-in back stack empty, so history
            // lives only in m_navigationHistory.
            this.m_navigationFrame.NavigationService.RemoveBackEntry();
        }

        private void navigationFrame_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e) {
        }
    }

    /// <summary>
    /// TransitionManager
    /// </summary>
    public class TransitionManager {

        private static System.Windows.Controls.Frame s_contentFrame;

        /// <summary>
        /// Foundation of the page on screen; null until the first LayoutUpdated after a load, and
        /// read by Navigating as the outgoing page.
        /// </summary>
        private static Intel.DS.CameraCalibrator.Controls.Foundation s_foundation;

        /// <summary>
        /// Overlay showing the snapshot of the outgoing page; its decaying opacity drives the whole
        /// fade.
        /// </summary>
        private static System.Windows.Controls.Image s_transitionImage;

        /// <summary>
        /// From values describe the outgoing page and To values the incoming one; any flag that
        /// differs is cross-faded during the ticks.
        /// </summary>
        private static bool s_backButtonFrom;

        private static bool s_backButtonTo;

        private static bool s_moreButtonFrom;

        private static bool s_moreButtonTo;

        /// <summary>
        /// Content widths of the outgoing and incoming pages; their difference drives the chrome
        /// margin animation.
        /// </summary>
        private static int s_contentWidthFrom;

        private static int s_contentWidthTo;

        /// <summary>
        /// True from ContentRendered until IsAnimationReady reports ready; meanwhile ticks only
        /// poll.
        /// </summary>
        private static bool s_waitForAnimation;

        /// <summary>
        /// One-shot flags armed by LoadCompleted so the frequent LayoutUpdated and ContentRendered
        /// events do their setup once per navigation.
        /// </summary>
        private static bool s_performSetupOnLayout;

        private static bool s_performSetupOnRender;

        /// <summary>
        /// One timer per transition; a transition starting while another runs stops and replaces
        /// it.
        /// </summary>
        private static System.Windows.Threading.DispatcherTimer s_transitionTimer;

        /// <summary>
        /// Horizontal slide offset in device-independent units, shrunk by a quarter each tick.
        /// </summary>
        private static double s_transitionX;

        /// <summary>
        /// Initialize
        /// </summary>
        public static void Initialize(System.Windows.Controls.Frame contentFrame, System.Windows.Controls.Image transitionImage) {
            // Each call hooks all four handlers onto the frame; the static fields hold the
            // references they use.
            s_contentFrame = contentFrame;
            s_transitionImage = transitionImage;
            s_contentFrame.Navigating += frame_Navigating;
            s_contentFrame.LoadCompleted += frame_LoadCompleted;
            s_contentFrame.LayoutUpdated += s_contentFrame_LayoutUpdated;
            s_contentFrame.ContentRendered += frame_ContentRendered;
        }

        private static void frame_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e) {
            // The outgoing animation is slowed before its page is snapshotted.
            AnimationManager.StopAnimation();
            // On the first navigation there is no outgoing page, so nothing is snapshotted and the
            // From values keep their previous contents.
            if ((s_foundation != null)) {
                s_backButtonFrom = s_foundation.BackButton;
                s_moreButtonFrom = s_foundation.MoreButton;
                s_contentWidthFrom = ((int)(s_foundation.ContentFrameworkElement.ActualWidth));
                // Snapshot of the outgoing content, or null when it has zero size.
                System.Windows.Media.ImageSource renderImage = renderToImageSource(s_foundation.ContentFrameworkElement);
                // Centers the snapshot over the old content: a frame 1000 wide around content 800
                // wide gives 100 on each side.
                double leftMargin = ((s_contentFrame.ActualWidth - s_foundation.ContentFrameworkElement.ActualWidth) / 2.0);
                double topBottomMargin = ((s_contentFrame.ActualHeight - s_foundation.ContentFrameworkElement.ActualHeight) / 2.0);
                // Hidden first, then shown only when a snapshot exists.
                s_transitionImage.Visibility = System.Windows.Visibility.Collapsed;
                s_transitionImage.Source = renderImage;
                s_transitionImage.Margin = new System.Windows.Thickness(leftMargin, topBottomMargin, leftMargin, topBottomMargin);
                if ((s_transitionImage.Source != null)) {
                    // ImageSource sizes are in device-independent units: a 600-pixel snapshot
                    // taken at 144 DPI reports 400.
                    s_transitionImage.Width = renderImage.Width;
                    s_transitionImage.Height = renderImage.Height;
                    s_transitionImage.Opacity = 1;
                    s_transitionImage.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        private static void frame_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e) {
            s_performSetupOnLayout = true;
            s_performSetupOnRender = true;
        }

        private static void s_contentFrame_LayoutUpdated(object sender, System.EventArgs e) {
            // Walks the first-child chain of the visual tree until it reaches a Foundation; the
            // loop has no other exit, so each loaded page must place one on that chain.
            if (s_performSetupOnLayout) {
                System.Windows.DependencyObject content = s_contentFrame;
                Intel.DS.CameraCalibrator.Controls.Foundation foundation = null;
                while (true) {
                    System.Windows.DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(content, 0);
                    foundation = (child as Intel.DS.CameraCalibrator.Controls.Foundation);
                    if ((foundation != null)) {
                        break;
                    }
                    content = child;
                }
                s_foundation = foundation;
                s_backButtonTo = s_foundation.BackButton;
                s_moreButtonTo = s_foundation.MoreButton;
                if ((s_backButtonFrom != s_backButtonTo)) {
                    // The incoming page starts by showing the outgoing page's button state: a back
                    // button shown before but not after starts at opacity 1 and fades out.
                    s_foundation.SetBackButtonOpacity((s_backButtonFrom ? 1 : 0));
                }
                if ((s_moreButtonFrom != s_moreButtonTo)) {
                    s_foundation.SetMoreButtonOpacity((s_moreButtonFrom ? 1 : 0));
                }
                s_contentWidthTo = ((int)(s_foundation.ContentFrameworkElement.ActualWidth));
                // Offsets the chrome by half the width change so it starts where the old content
                // was: 800 to 600 gives 100, and integer division makes 801 to 600 also give 100.
                s_foundation.SetChromeOuterMargin(((s_contentWidthFrom - s_contentWidthTo) / 2));
                s_performSetupOnLayout = false;
            }
        }

        private static void frame_ContentRendered(object sender, System.EventArgs e) {
            if (s_performSetupOnRender) {
                // The new content stays hidden until the ticks fade it in.
                s_foundation.ContentFrameworkElement.Visibility = System.Windows.Visibility.Collapsed;
                if ((s_transitionTimer != null)) {
                    s_transitionTimer.Stop();
                    s_transitionTimer = null;
                }
                // The width is read again here because after rendering it reflects the final
                // layout.
                s_contentWidthTo = ((int)(s_foundation.ContentFrameworkElement.ActualWidth));
                s_foundation.SetChromeOuterMargin(((s_contentWidthFrom - s_contentWidthTo) / 2));
                // The slide starts at one twelfth of the frame width, e.g. 800 / 12 ≈ 66.7, signed
                // by direction: positive forward, negative back, zero on refresh.
                s_transitionX = (s_contentFrame.ActualWidth / 12.0);
                s_transitionX = (s_transitionX * NavigationManager.GetDirection());
                // Kept slowed until the fade completes; StartAnimation runs only at the end.
                AnimationManager.StopAnimation();
                s_waitForAnimation = true;
                s_transitionTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
                s_transitionTimer.Tick += TransitionTimer_Tick;
                // 15 ms ticks; the slide lasts about 17 animating ticks, roughly a quarter of a
                // second plus the readiness wait.
                s_transitionTimer.Interval = new System.TimeSpan(0, 0, 0, 0, 15);
                s_transitionTimer.Start();
                s_performSetupOnRender = false;
            }
        }

        private static void TransitionTimer_Tick(object sender, System.EventArgs e) {
            // During the wait, each tick polls readiness; when ready, the current frame is painted
            // once and sliding begins on the next tick. If AnimationManager was never initialized,
            // readiness stays false and the transition never leaves this phase.
            if (s_waitForAnimation) {
                if (AnimationManager.IsAnimationReady()) {
                    AnimationManager.RenderImage();
                    s_waitForAnimation = false;
                }
                return;
            }
            System.Windows.FrameworkElement newElement = s_foundation.ContentFrameworkElement;
            // Offset and snapshot opacity both shrink by 0.75 per tick: opacity 1 falls below 0.01
            // only at tick 17 (0.75^17 ≈ 0.0075), when 66.7 has also fallen to about 0.5.
            s_transitionX = (s_transitionX * 0.75);
            s_transitionImage.Opacity = (s_transitionImage.Opacity * 0.75);
            // A left margin of x with a right margin of -x shifts the content by x without
            // resizing it, so forward pages arrive from the right.
            newElement.Margin = new System.Windows.Thickness(s_transitionX, 0, (s_transitionX * -1), 0);
            newElement.Opacity = (1 - s_transitionImage.Opacity);
            newElement.Visibility = System.Windows.Visibility.Visible;
            if ((s_backButtonFrom != s_backButtonTo)) {
                // Buttons that change state fade with the side that owns them: out with the
                // snapshot or in with the new content.
                s_foundation.SetBackButtonOpacity((s_backButtonFrom ? s_transitionImage.Opacity : newElement.Opacity));
            }
            if ((s_moreButtonFrom != s_moreButtonTo)) {
                s_foundation.SetMoreButtonOpacity((s_moreButtonFrom ? s_transitionImage.Opacity : newElement.Opacity));
            }
            if ((s_contentWidthFrom != s_contentWidthTo)) {
                // The chrome margin shrinks in step with the snapshot opacity: a 200 width
                // difference gives 75 after the first tick.
                s_foundation.SetChromeOuterMargin(((s_transitionImage.Opacity * (s_contentWidthFrom - s_contentWidthTo)) 
                                / 2.0));
            }
            // Ends when the offset is under one unit and the content is over 99% opaque, then
            // snaps every value to its final state.
            if (((System.Math.Abs(s_transitionX) < 1) 
                        && (newElement.Opacity > 0.99))) {
                s_transitionX = 0;
                s_transitionImage.Visibility = System.Windows.Visibility.Collapsed;
                s_transitionImage.Source = null;
                // The animation returns to full speed only once the new content is fully in place.
                AnimationManager.StartAnimation();
                newElement.Margin = new System.Windows.Thickness(0);
                newElement.Opacity = 1;
                s_foundation.SetChromeOuterMargin(0);
                ((System.Windows.Threading.DispatcherTimer)(sender)).Stop();
            }
        }

        /// <summary>
        /// Renders the element through a VisualBrush into a bitmap at device resolution: 400 by 300
        /// at scale 1.5 gives 600 by 450 pixels at 144 DPI, so it still measures 400 by 300 in
        /// layout.
        /// </summary>
        private static System.Windows.Media.ImageSource renderToImageSource(System.Windows.FrameworkElement element) {
            System.Windows.Media.Imaging.RenderTargetBitmap rtb = null;
            double scale = Utils.GetDPIScale();
            int width = ((int)(System.Math.Round((element.ActualWidth * scale))));
            int height = ((int)(System.Math.Round((element.ActualHeight * scale))));
            if (((width > 0) 
                        && (height > 0))) {
                System.Windows.Media.DrawingVisual dv = new System.Windows.Media.DrawingVisual();
                System.Windows.Media.DrawingContext dc = dv.RenderOpen();
                // The brush rectangle is drawn at the element's unscaled size; the higher bitmap
                // DPI supplies the extra pixels.
                dc.DrawRectangle((new System.Windows.Media.VisualBrush(element)), null, new System.Windows.Rect(0, 0, element.ActualWidth, element.ActualHeight));
                dc.Close();
                rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, (96 * scale), (96 * scale), System.Windows.Media.PixelFormats.Default);
                rtb.Render(dv);
            }
            // Null when either scaled dimension is zero, which makes frame_Navigating leave the
            // overlay hidden.
            return rtb;
        }
    }
}

#pragma warning restore 1591
