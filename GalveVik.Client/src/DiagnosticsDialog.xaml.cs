using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using GalveVik.Gateway;

namespace GalveVik.Client;

// Status LED state.
public enum DiagState { Ok, Warn, Fail, Info }
