using System;
using Newtonsoft.Json;

namespace TDCSLib
{
    /// <summary>
    /// 現在位置。
    /// </summary>
    public class CurrentLocation
    {
        /// <summary>
        /// GPSデータのタイムスタンプ。
        /// </summary>
        public DateTimeOffset TimeStamp { get; set; }
        /// <summary>
        /// 緯度。
        /// </summary>
        public double Latitude { get; set; }
        /// <summary>
        /// 経度。
        /// </summary>
        public double Longitude { get; set; }
        /// <summary>
        /// 精度。
        /// </summary>
        public double Accuracy { get; set; }
    }

    /// <summary>
    /// プロキシー設定。
    /// </summary>
    public class ProxySetting
    {
        /// <summary>
        /// プロキシーを使用するか？
        /// </summary>
        public bool NeedProxy { get; set; }
        /// <summary>
        /// プロキシーサーバー
        /// </summary>
        public string ProxyServer { get; set; }
        /// <summary>
        /// ポート番号
        /// </summary>
        public int ProxyPort { get; set; }
    }
}
