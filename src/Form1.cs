using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;
using Infragistics.Win.DataVisualization;
using Infragistics.Controls.Maps;

namespace WindowsFormsApp1
{
    public partial class Form1 : Form
    {
        private Dictionary<string, WebClient> RequestedTiles = new Dictionary<string, WebClient>();

        public Form1()
        {

            InitializeComponent();

            // generate map and change base asset to an OpenStreetMap

            UltraGeographicMap ultraGeographicMap = new UltraGeographicMap();
            OpenStreetMapImagery openstreet = new OpenStreetMapImagery();
            openstreet.DownloadingImage += Openstreet_DownloadingImage;
            openstreet.CancellingImage += Openstreet_CancellingImage;
            ultraGeographicMap.SetImagery(openstreet);
            ultraGeographicMap.Dock = DockStyle.Fill;
            ultraGeographicMap.Zoomable = true;

            // add the map to the winform
            this.Controls.Add(ultraGeographicMap);

        }

        private void Openstreet_DownloadingImage(object sender, DownloadingMultiScaleImageEventArgs args)
        {
            // Each tile download gets its own WebClient so it can be cancelled individually.
            args.AlternateDownloadHandler = (uri, state, done) =>
            {
                WebClient client = new WebClient();
                client.Headers.Add(HttpRequestHeader.Referer, "https://www.mapviewer.example/overview");
                client.Headers.Add(HttpRequestHeader.UserAgent, "MyApp");
                client.DownloadDataCompleted += (s, e) =>
                {
                    // The key check makes a download that was cancelled or already removed a
                    // no-op, so cancelled tiles are never handed back to the map.
                    if (RequestedTiles.ContainsKey(uri.ToString()))
                    {
                        if (e.Error == null && e.Cancelled == false)
                        {
                            done(uri, state, e.Result);
                        }
                        RequestedTiles.Remove(uri.ToString());
                    }
                };
                // Keyed by args.Uri while the completion handler looks up uri.ToString(); both must
                // yield the same string, or completions are dropped and entries linger. Add throws
                // if the same tile is requested twice while pending.
                RequestedTiles.Add(args.Uri, client);
                client.DownloadDataAsync(uri, state);
            };
        }

        private void Openstreet_CancellingImage(object sender, CancellingMultiScaleImageEventArgs args)
        {
            if (RequestedTiles.ContainsKey(args.Uri))
            {
                // Cancelling and removing here means the later Cancelled completion finds no entry
                // and does nothing.
                var client = RequestedTiles[args.Uri];
                client.CancelAsync();
                RequestedTiles.Remove(args.Uri);
            }
        }
    }
}
