/*
 * Reduces a device setting to one of three labels for bindings that only display values. The
 * vendor check comes before the firmware field is read, because only the VIVOTEK setting type has
 * that field.
 */
using System;
using System.Net.Http;
using System.Windows.Data;
using Newtonsoft.Json;

using JalveRen.Constants;
using JalveRen.Models;

namespace JalveRen.Views.Converters
{
    /// <summary>
    /// VivotekのカスタマイズされたFW区分が有りか無しか不明かを返す。<br />
    /// データが nullや他メーカのときは 不明(Unknown)を返す。<br />
    /// 入力引数は Models.Device.DeviceSetting。
    /// </summary>
    public class VivotekCustomizedFWConverter : IValueConverter
    {
        private static readonly string UnknownString = "不明";
        private static readonly string CustomizedString = "有";
        private static readonly string NonCustomizedString = "無";

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return UnknownString;
            Device.DeviceSetting setting = (Device.DeviceSetting)value;
            if (setting.Vendor != DeviceVendor.VIVOTEK) return UnknownString;
            // Once the vendor is VIVOTEK, the setting must actually be a VivotekDeviceSetting; any
            // other type makes `as` return null and the property read throw.
            VivotekDeviceSetting.VIVO_FIRM_CUSTOMIZED_ID fwType = (setting as VivotekDeviceSetting).FirmCustomizedId;
            if (fwType == VivotekDeviceSetting.VIVO_FIRM_CUSTOMIZED_ID.Unknown) return UnknownString;
            // Any ID other than Unknown and None counts as customized, so new customized IDs show
            // 有 with no change here.
            if (fwType != VivotekDeviceSetting.VIVO_FIRM_CUSTOMIZED_ID.None) return CustomizedString;
            else return NonCustomizedString;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
