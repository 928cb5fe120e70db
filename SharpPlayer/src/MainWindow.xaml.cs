/*
 * Drives a WPF recording window on top of the native SharpIntrface manager. Init lists the
 * DirectShow video and audio input devices in combo boxes. Picking a device asks
 * SharpIntrface.GetDevicesOptions for a JSON description, which fills the format, codec, size and
 * audio combos. The start click turns the UI fields into arrays of source and output handles
 * linked by source IDs, writes them to in.json and out.json, then opens and starts the manager.
 * Frames and state changes come back through delegates and are marshalled to the UI thread, where
 * they update the preview image, the button and the state label.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using DirectShowLib;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Newtonsoft.Json;

namespace SharpPlayer
{
    /// <summary>
    /// Groups optional source and output handles for one recording; each property is nullable, so
    /// null stands for a stream that is not set.
    /// </summary>
    public class RecordOptions
    {
        public SourceOptionsHandle? Webcam { get; set; }
        public SourceOptionsHandle? Desktop { get; set; }
        public SourceOptionsHandle? Microphone { get; set; }
        public SourceOptionsHandle? Loopback { get; set; }
        public OutOptionHandle? CameraOut { get; set; }
        public OutOptionHandle? DesktopOut { get; set; }
        public OutOptionHandle? AudioOut { get; set; }
    }

    /// <summary>
    /// MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The delegate objects are held in fields, so they stay referenced for the window's
        /// lifetime after being handed to SharpIntrface.
        /// </summary>
        SharpIntrface.FrameUpdate dFrameUpdate;
        SharpIntrface.AboutMessage dAboutMessage;
        SharpIntrface.AboutStateChange dAboutStateChange;

        /// <summary>
        /// Owns the native manager handle that every OpenSource, Start, Stop and delegate
        /// registration call is made on.
        /// </summary>
        SharpIntrface video;

        //dshow
        List<DsDevice> vDevices;
        /// <summary>
        /// Filled by GetDevices in DirectShow enumeration order; the name lists below keep that
        /// same order.
        /// </summary>
        List<DsDevice> aDevices;

        /// <summary>
        /// These names are what the combo boxes show, and the selected text is passed to the native
        /// side as the device name.
        /// </summary>
        List<string> vDevicesName;
        List<string> aDevicesName;


        /// <summary>
        /// Set when a video device is selected and read by the format and codec handlers; it stays
        /// null until the first selection.
        /// </summary>
        DshowDeviceInfo curDev;
        /// <summary>
        /// Holds the last audio device description parsed from GetDevicesOptions, used only to fill
        /// the audio combos.
        /// </summary>
        DshowAudioDeviceInfo curAudioDev;

        /// <summary>
        /// Called from the constructor after InitializeComponent, because it fills and subscribes
        /// to named controls. Delegates and the manager are set up before the device lists are
        /// built.
        /// </summary>
        public void Init()
        {
            dFrameUpdate = new SharpIntrface.FrameUpdate(AboutFrameUpdate);
            dAboutMessage = new SharpIntrface.AboutMessage(AboutMessage);
            dAboutStateChange = new SharpIntrface.AboutStateChange(AboutStateChange);

            // The message delegate is registered without a manager, while the frame and state
            // delegates below need video.manager, so the SharpIntrface instance must exist before
            // them.
            SharpIntrface.SetMessageDelegate(dAboutMessage);

            video = new SharpIntrface();
            SharpIntrface.SetFrameUpdateDelegate(video.manager, dFrameUpdate);

            SharpIntrface.SetStateChangeDelegate(video.manager, dAboutStateChange);

            GetDevices();

            foreach (var item in vDevicesName)
                dshowVDeviceComboBox.Items.Add(item);

            foreach (var item in aDevicesName)
                dshowADeviceComboBox.Items.Add(item);

            // Handlers are attached after the initial items are added, so filling the lists raises
            // no option queries.
            dshowVDeviceComboBox.SelectionChanged += VideoSource_SelectedIndexChanged;
            formatNamesCombo.SelectionChanged += Formats_SelectedIndexChanged;
            codecNamesCombo.SelectionChanged += Codecs_SelectedIndexChanged;

            dshowADeviceComboBox.SelectionChanged += AudioSource_SelectedIndexChanged;
        }

        public void GetDevices()//Here we get video and audio input divices in directshow type(which is the most difficult one, actually)
        {
            // The list is rebuilt on each call, so a second call replaces the old devices rather
            // than appending to them.
            vDevices = new List<DsDevice>(DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice));
            vDevicesName = new List<string>();
            foreach (DsDevice d in vDevices)
            {
                vDevicesName.Add(d.Name);
            }

            aDevices = new List<DsDevice>(DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice));
            aDevicesName = new List<string>();
            foreach (DsDevice d in aDevices)
            {
                aDevicesName.Add(d.Name);
            }
        }

        /// <summary>
        /// Writes the image as a single-frame PNG, and FileMode.Create overwrites any existing
        /// file. An empty filename skips the write entirely.
        /// </summary>
        private void CreateThumbnail(string filename, BitmapSource image)
        {
            if (filename != String.Empty)
            {
                using (FileStream stream = new FileStream(filename, FileMode.Create))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(image));
                    encoder.Save(stream);
                }
            }
        }
        public void AboutFrameUpdate(ref FrameInfo _frameInfo)
        {
            // Copied into a local because a ref parameter cannot be captured; Invoke waits, so the
            // engine's frame is still valid while the bitmap is made.
            var frameInfo = _frameInfo;
            // Only video frames are drawn; other stream types are dropped here.
            if (frameInfo.type == (int)StreamTypeEnum.VS_VIDEO)
                Dispatcher.Invoke(() => Draw(WebcamControl.FrameToBitmap(frameInfo)));
        }
        public void AboutMessage(ref Message _message)
        {
        }

        /// <summary>
        /// Must run on the UI thread because it sets a control property; AboutFrameUpdate reaches
        /// it through Dispatcher.Invoke.
        /// </summary>
        public void Draw(System.Windows.Media.ImageSource _source)
        {
            dshowImage.Source = _source;
        }

        /// <summary>
        /// Source IDs used in the current session, with -1 meaning the stream was not added. They
        /// are reset at each start and on the Stopped state.
        /// </summary>
        int dshowAID = -1;
        int dshowVID = -1;
        int desktopID = -1;
        int wasapiID = -1;
        public MainWindow()
        {
            InitializeComponent();
            Init();
        }
        /// <summary>
        /// The button's text acts as the recorder state: "start" builds and opens a session, "stop"
        /// stops it. Only FormatException from parsing the text boxes is caught and shown; other
        /// exceptions propagate.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (startButton.Content.ToString() == "start")
            {
                dshowAID = -1;
                dshowVID = -1;
                desktopID = -1;
                wasapiID = -1;
                try
                {
                // Eight fixed slots are sent to the native side, but only the first sources.Count
                // and curCon entries are counted.
                SourceOptionsHandle[] sHandles = new SourceOptionsHandle[8];
                List<SourceOptionsHandle> sources = new List<SourceOptionsHandle>();

                OutOptionHandle[] oHandles = new OutOptionHandle[8];

                OutOptionHandle audio;
                audio = new OutOptionHandle();
                audio.init();

                // Each slot is initialised in place, which works because the handles are value
                // types, so unused slots carry init defaults rather than zeros.
                for (int i = 0; i < 8; i++)
                {
                    sHandles[i].init();
                    oHandles[i].init();
                }

                // One audio output handle is prepared up front and reused by whichever audio
                // branch below adds it.
                audio.sampleFmt = 8;

                audio.codecName = "aac";

                audio.sampleRate = 44100;
                audio.type = 1;
                audio.sampleSize = 1024;
                audio.bitrate = 256000;


                // Each source gets the next ID in order: camera, then microphone, loopback and
                // desktop. The outputs refer to sources by these IDs.
                int currentID = 0;

                if (dshowVDeviceComboBox.SelectedItem != null && dshowVDeviceComboBox.SelectedItem.ToString() != "")
                {
                    SourceOptionsHandle dshowVStream = new SourceOptionsHandle();
                    dshowVStream.init();
                    dshowVStream.name = dshowVDeviceComboBox.SelectedItem.ToString();
                    dshowVStream.sourceID = currentID;
                    dshowVStream.enable = 1;
                    dshowVStream.type = 0;
                    dshowVStream.format = "dshow";
                    dshowVID = currentID;
                    currentID++;

                    if (formatNamesCombo.SelectedItem != null)
                        dshowVStream.frameFormat = formatNamesCombo.SelectedItem.ToString();

                    if (codecNamesCombo.SelectedItem != null)
                        dshowVStream.codec = codecNamesCombo.SelectedItem.ToString();

                    if (sizesCombo.SelectedItem != null)
                    {
                        // A size item like "640x480" splits into width 640 and height 480; an item
                        // without an 'x' makes sz[1] throw outside the caught exception type.
                        string[] sz = sizesCombo.SelectedItem.ToString().Split('x');
                        dshowVStream.width = Int32.Parse(sz[0]);
                        dshowVStream.height = Int32.Parse(sz[1]);
                    }

                    if (frameratesText.Text != "")
                    {
                        // A rate typed as "30" becomes 30/1 frames per second.
                        dshowVStream.framerate.num = Int32.Parse(frameratesText.Text);
                        dshowVStream.framerate.den = 1;
                    }


                    dshowVStream.bufferSize = 10000000;

                    sources.Add(dshowVStream);
                }



                if (dshowADeviceComboBox.SelectedItem != null && dshowADeviceComboBox.SelectedItem.ToString() != "")
                {
                    SourceOptionsHandle dshowAStream = new SourceOptionsHandle();
                    dshowAStream.init();
                    dshowAStream.name = dshowADeviceComboBox.SelectedItem.ToString();
                    dshowAStream.format = "dshow";
                    // With a camera present the microphone reuses the camera's ID and currentID is
                    // stepped back first. For example, camera gets 0 and currentID becomes 1; the
                    // microphone then gets 0, currentID drops to 0, and the increment below brings
                    // it back to 1, so loopback would get 1.
                    if(dshowVDeviceComboBox.SelectedItem == null || dshowVDeviceComboBox.SelectedItem.ToString() == "")
                        dshowAStream.sourceID = currentID;
                    else
                        dshowAStream.sourceID = currentID = currentID - 1;

                    dshowAID = dshowAStream.sourceID;
                    dshowAStream.enable = 1;
                    dshowAStream.type = 1;

                    if (sampleRateCombo.SelectedItem != null)
                    {
                        dshowAStream.sampleRate = Int32.Parse(sampleRateCombo.SelectedItem.ToString());
                    }
                    if (channelCombo.SelectedItem != null)
                    {
                        dshowAStream.channels = Int32.Parse(channelCombo.SelectedItem.ToString());
                    }
                    if (bitsPerFrameCombo.SelectedItem != null)
                    {
                        dshowAStream.sampleSize = Int32.Parse(bitsPerFrameCombo.SelectedItem.ToString());
                    }
                    sources.Add(dshowAStream);
                    currentID++;
                }

                if (loopbackCheck.IsChecked == true)
                {
                    SourceOptionsHandle loopbackStream = new SourceOptionsHandle();
                    loopbackStream.init();
                    loopbackStream.format = "loopback";
                    loopbackStream.sourceID = currentID;
                    // The delay box is optional; blank text keeps the init value of timeDelay.
                    if (timeDelayBox.Text != null && timeDelayBox.Text != "")
                    {
                        loopbackStream.timeDelay = Int32.Parse(timeDelayBox.Text);
                    }
                    wasapiID = currentID;
                    loopbackStream.enable = 1;
                    loopbackStream.type = 1;

                    currentID++;
                    sources.Add(loopbackStream);
                }
                //enableDesktopCapture
                if (enableDesktopCapture.IsChecked == true)
                {
                    SourceOptionsHandle desktopStream = new SourceOptionsHandle();
                    desktopStream.init();
                    desktopStream.format = "gdigrab";
                    desktopStream.name = "desktop";
                    desktopID = currentID;
                    desktopStream.sourceID = currentID;

                    desktopStream.enable = 1;
                    desktopStream.type = 0;

                    // Unlike the camera fields, the crop and framerate boxes are parsed
                    // unconditionally, so any blank box raises FormatException and aborts the
                    // start with a message box.
                    var optCrop = new { name = "crop", left = Int32.Parse(cropLeft.Text), top = Int32.Parse(cropTop.Text), width = Int32.Parse(cropWidth.Text), height = Int32.Parse(cropHeight.Text) };
                    var par = new { options = new object[1] };
                    par.options[0] = optCrop;

                    // Produces JSON such as
                    // {"options":[{"name":"crop","left":0,"top":0,"width":1920,"height":1080}]}
                    // for the desktop source.
                    desktopStream.otherOptions = JsonConvert.SerializeObject(par);
                    desktopStream.framerate.num = Int32.Parse(desktopFramerateNum.Text);
                    desktopStream.framerate.den = Int32.Parse(desktopFramerateDen.Text);

                    sources.Add(desktopStream);
                }

                // Copies the gathered sources into the fixed array in the order they were added,
                // so slot index equals the order of IDs.
                for (int i = 0; i < sources.Count; i++)
                {
                    sHandles[i] = sources[i];
                }
                // Counts the output handles written into oHandles, and it is passed as the output
                // count to OpenSource.
                int curCon = 0;
                // dshowVID is set only when a camera was added during this click.
                if (dshowVID != -1)
                {
                    OutOptionHandle cameraOut = new OutOptionHandle();
                    cameraOut.init();
                    cameraOut.bitrate = 5000000;
                    // The playback rate box is parsed with the current culture, and a blank value
                    // throws FormatException here.
                    cameraOut.timescale = Single.Parse(playbackRateTextBox.Text);
                    if (outWidthBox.Text != "")
                        cameraOut.width = Int32.Parse(outWidthBox.Text);
                    if (OutHeightBox.Text != "")
                        cameraOut.height = Int32.Parse(OutHeightBox.Text);
                    cameraOut.format = outFormatBox.Text;
                    cameraOut.type = 0;
                    // The camera output is tied to the camera source ID, with outType 0, unlike
                    // the audio and desktop outputs, which use 1.
                    cameraOut.sourcesID[0] = dshowVID;
                    cameraOut.outType = 0;
                    cameraOut.fileName = fileNameTextBox.Text;
                    if (outFramerateNum.Text != null && outFramerateDen.Text != null && outFramerateNum.Text != "" && outFramerateDen.Text != "")
                    {
                        cameraOut.framerate.num = Int32.Parse(outFramerateNum.Text);
                        cameraOut.framerate.den = Int32.Parse(outFramerateDen.Text);
                    }

                    oHandles[curCon] = cameraOut;
                    curCon++;
                }

                // When loopback exists it takes slot 0 of the audio output and the microphone, if
                // any, is listed in slot 1. Otherwise the microphone alone feeds it, and without
                // either no audio output is added.
                if (wasapiID != -1)
                {
                    audio.type = 1;
                    audio.sourcesID[0] = wasapiID;
                    if (dshowAID != -1)
                        audio.sourcesID[1] = dshowAID;

                    audio.outType = 1;
                    audio.fileName = fileNameTextBox.Text;
                    oHandles[curCon] = audio;
                    curCon++;
                }
                else if (dshowAID != -1)
                {
                    audio.type = 1;
                    audio.sourcesID[0] = dshowAID;
                    audio.outType = 1;
                    audio.fileName = fileNameTextBox.Text;
                    oHandles[curCon] = audio;
                    curCon++;
                }


                if (desktopID != -1)
                {
                    OutOptionHandle desktopOut = new OutOptionHandle();
                    desktopOut.init();
                    // The desktop output gets fixed encoder settings: CRF 23, the "medium" preset
                    // and the h264_qsv codec. Width and height are 0 unless the output boxes give
                    // values.
                    desktopOut.crf = 23;
                    desktopOut.preset = "medium";
                    desktopOut.timescale = Single.Parse(playbackRateTextBox.Text);
                    desktopOut.codecName = "h264_qsv";
                    desktopOut.width = 0;
                    desktopOut.height = 0;
                    if (outWidthBox.Text != "")
                        desktopOut.width = Int32.Parse(outWidthBox.Text);
                    if (OutHeightBox.Text != "")
                        desktopOut.height = Int32.Parse(OutHeightBox.Text);
                    desktopOut.format = outFormatBox.Text;
                    
                    desktopOut.type = 0;
                    desktopOut.sourcesID[0] = desktopID;
                    desktopOut.outType = 1;
                    desktopOut.fileName = fileNameTextBox.Text;
                    if (outFramerateNum.Text != null && outFramerateDen.Text != null && outFramerateNum.Text != "" && outFramerateDen.Text != "")
                    {
                        desktopOut.framerate.num = Int32.Parse(outFramerateNum.Text);
                        desktopOut.framerate.den = Int32.Parse(outFramerateDen.Text);
                    }
                    oHandles[curCon] = desktopOut;
                    curCon++;
                }

                // Both full eight-slot arrays are written to the working directory before opening,
                // including unused init-only slots.
                JsonSerealizer.Serialize(sHandles, "in.json");
                JsonSerealizer.Serialize(oHandles, "out.json");
                
                // A nonzero result leaves the button as "start" and enabled, so the user can
                // change settings and retry.
                if (SharpIntrface.OpenSource(video.manager, sHandles, sources.Count, oHandles, curCon) != 0)
                {
                    return;
                }

                // The button is disabled until AboutStateChange reports Running or Stopped, so it
                // cannot be clicked twice while the manager changes state.
                startButton.IsEnabled = false;

                SharpIntrface.Start(video.manager);
                startButton.Content = "stop";
                }
                catch (FormatException ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            else if (startButton.Content.ToString() == "stop")
            {
                // Stop only disables the button and relabels it; it is re-enabled when the Stopped
                // state arrives through AboutStateChange.
                startButton.IsEnabled = false;
                SharpIntrface.Stop(video.manager);
                startButton.Content = "start";
            }
        }
        /// <summary>
        /// Called by the native manager, possibly off the UI thread, so all control updates go
        /// through the application dispatcher. Stopped also clears the session IDs, and Error only
        /// changes the label and leaves the button as it was.
        /// </summary>
        public void AboutStateChange(int _stateChange)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                switch (_stateChange)
                {
                    case (int)RecorderStateEnum.Stopped:
                        startButton.Content = "start";
                        startButton.IsEnabled = true;
                        stateLable.Content = "None";
                        dshowAID = -1;
                        dshowVID = -1;
                        desktopID = -1;
                        wasapiID = -1;
                        break;
                    case (int)RecorderStateEnum.Running:
                        startButton.Content = "stop";
                        startButton.IsEnabled = true;
                        stateLable.Content = "Work";
                        break;
                    case (int)RecorderStateEnum.Error:
                        stateLable.Content = "Error";
                        break;
                }
            }));
        }

        /// <summary>
        /// Rebuilds the format, codec and size lists from the device's JSON answer. Setting
        /// formatNamesCombo.SelectedIndex fills sizes through Formats_SelectedIndexChanged. If the
        /// device lists coded formats, setting codecNamesCombo.SelectedIndex then runs
        /// Codecs_SelectedIndexChanged, which clears the format selection and refills sizes with
        /// the codec's sizes, so the codec choice wins by default.
        /// </summary>
        private void VideoSource_SelectedIndexChanged(object sender, EventArgs e)
        {
            string dev_name = dshowVDeviceComboBox.SelectedItem.ToString();

            formatNamesCombo.Items.Clear();
            codecNamesCombo.Items.Clear();
            sizesCombo.Items.Clear();
            if (formatNamesCombo.IsEnabled == false)
            {
                formatNamesCombo.IsEnabled = true;
                codecNamesCombo.IsEnabled = true;
                sizesCombo.IsEnabled = true;
            }

            DshowOpt opt = new DshowOpt();
            opt.name = dev_name;
            opt.type = 0;

            // The native call fills opt.jsonAnsver in place, which is why opt is passed by ref.
            SharpIntrface.GetDevicesOptions(ref opt);


            curDev = JsonConvert.DeserializeObject<DshowDeviceInfo>(opt.jsonAnsver);

            foreach (var item in curDev.PixelFormats)
            {
                if (!formatNamesCombo.Items.Contains(item.FormatName))
                    formatNamesCombo.Items.Add(item.FormatName);
            }
            formatNamesCombo.SelectedIndex = 0;

            // A device may report no coded formats; the null case is treated as an empty list so
            // the codec combo stays empty.
            foreach (var item in curDev.CodedFormats??Enumerable.Empty<FormatNames>())
            {
                if (!codecNamesCombo.Items.Contains(item.FormatName))
                    codecNamesCombo.Items.Add(item.FormatName);
            }
            codecNamesCombo.SelectedIndex = 0;
            sizesCombo.SelectedIndex = 0;
        }


        private void AudioSource_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Queries the device with type 1 and rebuilds the three audio combos, selecting each
            // one's first entry; those values are read when recording starts.
            string dev_name = dshowADeviceComboBox.SelectedItem.ToString();


            DshowOpt opt = new DshowOpt();
            opt.name = dev_name;
            opt.type = 1;

            SharpIntrface.GetDevicesOptions(ref opt);

            curAudioDev = JsonConvert.DeserializeObject<DshowAudioDeviceInfo>(opt.jsonAnsver);

            // Sample rates, channels and bit depths are rebuilt for the selected device, so only
            // its own values are listed.
            sampleRateCombo.Items.Clear();
            foreach (var item in curAudioDev.SampleRates)
            {
                if (!sampleRateCombo.Items.Contains(item))
                    sampleRateCombo.Items.Add(item);
            }
            sampleRateCombo.SelectedIndex = 0;

            channelCombo.Items.Clear();
            foreach (var item in curAudioDev.Channels)
            {
                if (!channelCombo.Items.Contains(item))
                    channelCombo.Items.Add(item);
            }
            channelCombo.SelectedIndex = 0;

            bitsPerFrameCombo.Items.Clear();
            foreach (var item in curAudioDev.BitsPerFrame)
            {
                if (!bitsPerFrameCombo.Items.Contains(item))
                    bitsPerFrameCombo.Items.Add(item);
            }
            bitsPerFrameCombo.SelectedIndex = 0;
        }


        /// <summary>
        /// Clearing the combo raises this with no selection, which the null check ignores. A pixel
        /// format and a codec are mutually exclusive: choosing a format clears the codec selection,
        /// so only frameFormat is sent on start.
        /// </summary>
        private void Formats_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (formatNamesCombo.SelectedItem == null)
                return;

            string name = formatNamesCombo.SelectedItem.ToString();
            foreach (var item in curDev.PixelFormats)
            {
                if (item.FormatName == name)
                {
                    codecNamesCombo.SelectedItem = null;
                    sizesCombo.Items.Clear();
                    foreach (var sz in item.sizes)
                    {
                        if (!sizesCombo.Items.Contains(sz))
                            sizesCombo.Items.Add(sz);
                    }
                }
            }
        }

        /// <summary>
        /// The mirror of Formats_SelectedIndexChanged: choosing a codec clears the pixel format
        /// selection and reloads sizes from the matching coded format.
        /// </summary>
        private void Codecs_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (codecNamesCombo.SelectedItem == null)
                return;

            string name = codecNamesCombo.SelectedItem.ToString();
            foreach (var item in curDev.CodedFormats)
            {
                if (item.FormatName == name)
                {
                    formatNamesCombo.SelectedItem = null;
                    sizesCombo.Items.Clear();
                    foreach (var sz in item.sizes)
                    {
                        sizesCombo.Items.Add(sz);
                    }
                }
            }
        }
    }
}
