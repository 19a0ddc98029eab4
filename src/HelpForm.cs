/*
 * Builds a help window whose constructor turns each of five fixed text constants into a read-only
 * tab through Page, then docks a close button in a bottom panel. The text boxes detect URLs, and a
 * clicked link is passed to Process.Start, with any exception dropped.
 */
namespace KantanBroadcast;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

internal sealed class HelpForm : Form
{
    /// <summary>
    /// First tab: what the app is for, the terms of free use, and where settings and copied
    /// material are stored.
    /// </summary>
    private const string Intro =
        "らくらく放送がかり Ver.1.4.5\n\n" +
        "学校行事の放送係が、曲・画像・PDFを順番どおり、迷わず操作するためのWindowsアプリです。\n\n" +
        "【フリーウェア】\n" +
        "利用料金はかかりません。学校・個人で無償利用できます。\n" +
        "著作権はGarlaro Labに帰属します。ソフト本体の改変や無断での再配布は禁止です。\n" +
        "本ソフトの利用により生じた損害について、開発者は責任を負いません。大切な本番の前には、必ず使用するPCと音響設備でリハーサルしてください。\n\n" +
        "【保存】\n" +
        "設定はアプリと同じフォルダの broadcast-data.json に保存されます。\n" +
        "登録ファイルをアプリ内へコピーした場合は「放送素材」フォルダも一緒に保管してください。";
    /// <summary>
    /// Lists the accepted audio and display file types and explains registration by drag and drop
    /// into the matching area.
    /// </summary>
    private const string Materials =
        "【音楽】\nMP3 / WAV / WMA / M4A / AAC\n\n" +
        "【表示素材】\nJPG / JPEG / PNG / BMP / GIF / PDF\n\n" +
        "ファイルまたはフォルダを、該当する欄へドラッグ＆ドロップして登録します。\n" +
        "「登録ファイルをアプリ内へコピー」を選ぶと、素材をアプリの「放送素材」フォルダへコピーします。\n\n" +
        "配布版の「練習用素材」には、操作確認用のオリジナル音源が入っています。音量・再生・停止・フェード・ダッキング・連続再生の練習に使えます。\n\n" +
        "PDFの画像変換には、独立した外部プログラムPoppler 26.05.0を使用します。詳しい著作権表示、ライセンス、対応ソースは「PDF表示部品\\第三者ライセンス」に収録しています。\n\n" +
        "初回起動時は「操作練習」ページに「運動会 音楽著作権ガイド」が表示されます。13ページのPDFですが、表示用画像をあらかじめ収録しているため、最初からすばやく開けます。";
    /// <summary>
    /// Describes the keyboard shortcuts and what live mode changes and later restores.
    /// </summary>
    private const string Operations =
        "【基本操作】\n曲を選択 → 再生ボタンで開始。再生中は同じボタンで通常停止します。\n緊急時は「緊急停止」を使います。\n\n" +
        "Enter：再生／通常停止\n←／→：前の曲／次の曲\n↑／↓：音量を2％ずつ変更\nSpace：緊急停止\nD：ダッキング／元の音量へ戻す\nShift＋↑／↓：停止中だけ前／次のページへ移動\n\n" +
        "【本番モード】\nF1～F9：表示用画像・PDFの1番～9番を切り替え\n全画面・最前面、タスクバー非表示、一般通知の一時停止、他アプリ音の消音、Wi-Fiの一時切断などを行います。\n解除すると、変更したWindows設定をできる限り元へ戻します。\n\n" +
        "【複数ページPDF】\n画面下の「前のページ」「次のページ」で移動します。\nPageUp／PageDownキーと、用紙長表示でのマウスホイールも使用できます。\n\n" +
        "Windowsのセキュリティ画面、管理者による再起動、電源断までは防げません。";
    /// <summary>
    /// General guidance on using music at school events, with reference links that DetectUrls turns
    /// into clickable text.
    /// </summary>
    private const string Copyright =
        "【重要】このアプリを使えることと、音楽を利用できることは別です。\n\n" +
        "学校の運動会では、その行事のために必要な範囲で市販CDをコピーして使うことや、入場料・演奏者報酬がなく、営利目的でない行事でCDを再生することについて、手続きが不要となる例が案内されています。\n\n" +
        "ただし、次の場合は別の確認や許諾が必要になることがあります。\n" +
        "・レンタルCDやダウンロード音源をコピーする（サービスの利用規約も確認）\n" +
        "・行事を録音・録画して児童・保護者へ配る\n" +
        "・音楽が入った動画を学校サイト、ブログ、SNS、動画サイトなどへ公開する\n" +
        "・学校の資料保存用ライブラリーとして音源を蓄積する\n" +
        "・入場料、出演者報酬、営利目的がある行事で使う\n\n" +
        "判断に迷う場合は、学校の管理職・教育委員会・権利者へ確認してください。本説明は一般的な案内であり、個別案件の法的判断ではありません。\n\n" +
        "参考（2026年8月19日確認）\n文化庁「教育活動と著作権」\nhttps://www.bunka.go.jp/seisaku/chosakuken/seidokaisetsu/\n\nJASRAC「学校で音楽を使うときには」\nhttps://www.jasrac.or.jp/park/inschool/\n\nJASRAC「運動会」\nhttps://www.jasrac.or.jp/park/inschool/athletic.html";
    /// <summary>
    /// Developer contact text for the last tab.
    /// </summary>
    private const string About =
        "Garlaro Lab\n\n学校の毎日を、少し楽に、少し分かりやすくする道具を作っています。\n\n" +
        "公式サイト\nhttps://www.garlarolab.example/\n\n" +
        "お問い合わせ・ご感想・操作上の改善点\ninfo@garlarolab.example\n\n" +
        "ご連絡の際は、次の内容があると確認しやすくなります。\n" +
        "・Windows 10 / 11 のどちらか\n" +
        "・アプリのバージョン\n" +
        "・どの画面で、何をしたときに起きたか\n" +
        "・可能であれば画面写真\n\n© 2026 Garlaro Lab";
    public HelpForm()
    {
        // The form font is set before any child controls are created, so the tabs and the button
        // inherit it unless they set their own.
        Text = "らくらく放送がかり　使い方・ご案内"; StartPosition=FormStartPosition.CenterParent; MinimumSize=new Size(780,600); Size=new Size(900,700); Font=new Font("Yu Gothic UI",10F);
        var tabs=new TabControl{Dock=DockStyle.Fill};
        tabs.TabPages.Add(Page("はじめに",Intro));tabs.TabPages.Add(Page("使える素材",Materials));tabs.TabPages.Add(Page("操作方法",Operations));tabs.TabPages.Add(Page("音楽と著作権",Copyright));tabs.TabPages.Add(Page("Garlaro Lab",About));
        // Docked right inside the padded bottom panel, so the button keeps its 120-pixel width and
        // stays at the right edge when the form is resized.
        var close=new Button{Text="閉じる",Dock=DockStyle.Right,Width=120};close.Click+=(_,__)=>Close();
        var bottom=new Panel{Dock=DockStyle.Bottom,Height=48,Padding=new Padding(8)};bottom.Controls.Add(close);
        // Order matters: WinForms docks the last-added control first, so the bottom panel claims
        // its 48 pixels before the Fill tab control takes the remaining area.
        Controls.Add(tabs);Controls.Add(bottom);
    }
    /// <summary>
    /// Wraps one text in a borderless, white, read-only RichTextBox that fills a padded tab page.
    /// </summary>
    private static TabPage Page(string title,string text)
    {
        var box=new RichTextBox{Dock=DockStyle.Fill,ReadOnly=true,BorderStyle=BorderStyle.None,BackColor=Color.White,DetectUrls=true,Text=text,Font=new Font("Yu Gothic UI",10.5F),Margin=new Padding(12)};
        // A link that fails to open leaves the help window as it is and shows no error, because
        // the empty catch drops the exception.
        box.LinkClicked+=(_,e)=>{try{Process.Start(e.LinkText);}catch{}};
        return new TabPage(title){Padding=new Padding(12),Controls={box}};
    }
}
