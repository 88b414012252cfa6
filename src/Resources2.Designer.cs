using System;


/// <summary>
///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
/// </summary>
// このクラスは StronglyTypedResourceBuilder のクラスが ResGen
// または Visual Studio のようなツールを使用して自動生成されました。
// メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
// ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
internal sealed class Resources2 {
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    /// <summary>
    ///   このクラスで使用されているキャッシュされた ResourceManager のインスタンスを返します。
    /// </summary>
    internal static global::System.Resources.ResourceManager GetResourceManager() {
        if (object.ReferenceEquals(resourceMan, null)) {
            global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("QuataLin.UI.Strings", typeof(Resources2).Assembly);
            resourceMan = temp;
        }
        return resourceMan;
    }
    
    /// <summary>
    ///   厳密に型指定されたこのリソース クラスを使用して、すべての検索リソースの現在のスレッドの CurrentUICulture
    ///   プロパティをオーバーライドします。
    /// </summary>
    internal static global::System.Globalization.CultureInfo GetCulture() {
        return resourceCulture;
    }
    
    internal static void SetCulture(global::System.Globalization.CultureInfo value) {
        resourceCulture = value;
    }
    
    /// <summary>
    ///   System.Drawing.Bitmap 型のローカライズされたリソースを検索します。
    /// </summary>
    internal static System.Drawing.Bitmap GetHelpExtension2() {
        object obj = GetResourceManager().GetObject("HelpExtension2", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
    }
    
    /// <summary>
    ///   System.Byte[] 型のローカライズされたリソースを検索します。
    /// </summary>
    internal static byte[] GetTimeCellLeftImage() {
        object obj = GetResourceManager().GetObject("TimeCellLeftImage", resourceCulture);
        return ((byte[])(obj));
    }
    
    /// <summary>
    ///   System.Drawing.Bitmap 型のローカライズされたリソースを検索します。
    /// </summary>
    internal static System.Drawing.Bitmap GetTimeCellOnlyImage() {
        object obj = GetResourceManager().GetObject("TimeCellOnlyImage", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
    }
    
    /// <summary>
    ///   System.Byte[] 型のローカライズされたリソースを検索します。
    /// </summary>
    internal static byte[] GetTimeCellRightImage() {
        object obj = GetResourceManager().GetObject("TimeCellRightImage", resourceCulture);
        return ((byte[])(obj));
    }
    
    /// <summary>
    ///   System.Drawing.Bitmap 型のローカライズされたリソースを検索します。
    /// </summary>
    internal static System.Drawing.Bitmap GetTypeText() {
        object obj = GetResourceManager().GetObject("TypeText", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
    }
    
    /// <summary>
    ///   System.Drawing.Bitmap 型のローカライズされたリソースを検索します。
    /// </summary>
    internal static System.Drawing.Bitmap GetTypeAttr() {
        object obj = GetResourceManager().GetObject("TypeAttr", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
    }
    
    /// <summary>
    ///   System.Drawing.Bitmap 型のローカライズされたリソースを検索します。
    /// </summary>
    internal static System.Drawing.Bitmap GetTypeElem() {
        object obj = GetResourceManager().GetObject("TypeElem", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
    }
    
    /// <summary>
    ///   System.Drawing.Bitmap 型のローカライズされたリソースを検索します。
    /// </summary>
    internal static System.Drawing.Bitmap GetTypeEmpty() {
        object obj = GetResourceManager().GetObject("TypeEmpty", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
    }
    
    /// <summary>
    ///   System.Drawing.Bitmap 型のローカライズされたリソースを検索します。
    /// </summary>
    internal static System.Drawing.Bitmap GetTypeFile() {
        object obj = GetResourceManager().GetObject("TypeFile", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
    }
    
    /// <summary>
    ///   System.Drawing.Bitmap 型のローカライズされたリソースを検索します。
    /// </summary>
    internal static System.Drawing.Bitmap GetTypeFolder() {
        object obj = GetResourceManager().GetObject("TypeFolder", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
    }
    
    /// <summary>
    ///   System.Drawing.Bitmap 型のローカライズされたリソースを検索します。
    /// </summary>
    internal static System.Drawing.Bitmap GetTypeForward() {
        object obj = GetResourceManager().GetObject("TypeForward", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
    }
}
