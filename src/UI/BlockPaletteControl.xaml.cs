/*
 * A palette control hosted in AutoCAD that lists CAD blocks in a grid and lets the user preview,
 * insert, replace, favourite and import them. The list can come from the cloud server, the user's
 * favourites, a local library folder or the desktop. Every source fills the shared _blocks
 * collection, and LoadBlocksAsync picks the source from _currentCategory. Sign-in state
 * (_isLoggedIn, _currentUser and the token on _api) starts from a stored token, is checked with
 * the server in the background, and is updated by the login dialog and sign-out. Block actions
 * store their inputs in InsertCommand's pending fields and then queue an AutoCAD command string on
 * the active document.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using CadBlockCloud.Commands;
using CadBlockCloud.Models;
using CadBlockCloud.Services;

namespace CadBlockCloud.UI
{
    public partial class BlockPaletteControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Bound as the grid's ItemsSource in the constructor, so each Clear or Add here shows at
        /// once in the grid.
        /// </summary>
        private readonly ObservableCollection<BlockInfo> _blocks = new ObservableCollection<BlockInfo>();
        private readonly ApiClient _api = new ApiClient();
        private readonly DispatcherTimer _searchTimer;

        /// <summary>
        /// Besides the four fixed keys, this holds a cloud category slug taken from a button's Tag.
        /// For example, slug "doors" gives the title "☁ doors" and is sent as the category filter.
        /// </summary>
        private string _currentCategory = "ALL";  // "ALL" = 全部, "FAV" = 收藏, "LOCAL" = 本地, "DESKTOP" = 桌面
        private bool _isLoggedIn = false;
        private UserInfo _currentUser;
        private BlockInfo _selectedBlock;
        /// <summary>
        /// Fixed when the control is built and passed with every thumbnail URL, so all thumbnail
        /// requests from this control instance share one value.
        /// </summary>
        private string _serverCacheBust = DateTime.Now.ToString("yyyyMMddHHmmss");

        public BlockPaletteControl()
        {
            InitializeComponent();

            // Setting the DataContext to the control lets the XAML bindings resolve against this
            // control's own members.
            this.DataContext = this;
            BlocksGrid.ItemsSource = _blocks;

            // 加载设置
            var settings = SettingsService.Load();
            // The server address is applied before any request is made, including the token check
            // started below.
            _api.BaseUrl = settings.ServerUrl;

            // 检查本地 token
            UserInfo user;
            // The user saved with the token is shown at once. ValidateAndLoadAsync later replaces
            // it with the server's copy or signs out.
            string token = AuthService.LoadToken(out user);
            if (!string.IsNullOrEmpty(token))
            {
                _api.SetToken(token);
                _currentUser = user;
                _isLoggedIn = true;
                UpdateUserArea();
                // 异步验证 token 是否有效
                _ = ValidateAndLoadAsync();
            }
            else
            {
                SetServerStatus("未登录");
            }

            // 搜索防抖
            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            // The tick stops the timer first, so it fires once per pause. Because each keystroke
            // restarts the 400 ms wait, typing "abc" quickly causes one load, 400 ms after the
            // last key.
            _searchTimer.Tick += (s, e) =>
            {
                _searchTimer.Stop();
                LoadBlocksAsync();
            };

            // Categories are awaited before blocks, so the category buttons exist before the first
            // list loads.
            this.Loaded += async (s, e) =>
            {
                await LoadCloudCategoriesAsync();
                await LoadBlocksAsync();
            };
        }

        // ---------- 用户区 ----------
        private void UserBtn_Click(object sender, RoutedEventArgs e)
        {
            // The same button opens the account menu when signed in and the login dialog
            // otherwise.
            if (_isLoggedIn)
            {
                ShowUserMenu();
            }
            else
            {
                ShowLoginDialog();
            }
        }

        private void ShowLoginDialog()
        {
            // The dialog gets this control's ApiClient. On success the token is set on that
            // client, saved through AuthService, and the list is reloaded. Close runs whether the
            // dialog succeeded or not.
            var dlg = new LoginDialog(_api);
            if (dlg.ShowDialog() == true)
            {
                _api.SetToken(dlg.Result.Token);
                _currentUser = dlg.Result.User;
                _isLoggedIn = true;
                AuthService.Save(dlg.Result.Token, _currentUser);
                UpdateUserArea();
                // This call is not awaited. It sets "加载中..." synchronously, the next line replaces
                // that with the login message, and the loader's final count message replaces it
                // again once the load completes.
                LoadBlocksAsync();
                SetStatus("登录成功: " + _currentUser.DisplayName);
            }
            dlg.Close();
        }

        private void ShowUserMenu()
        {
            // The menu is built fresh on each click, so it always shows the current credits. The
            // first item is disabled and only displays information.
            var menu = new ContextMenu();
            var infoItem = new MenuItem { Header = string.Format("{0} · {1} 积分", _currentUser.DisplayName, _currentUser.Credits), IsEnabled = false };
            menu.Items.Add(infoItem);
            menu.Items.Add(new Separator());

            var logoutItem = new MenuItem { Header = "退出登录" };
            logoutItem.Click += (s, e) =>
            {
                AuthService.Clear();
                DoLogout();
            };
            menu.Items.Add(logoutItem);

            // Setting IsOpen opens the menu directly, without attaching it to a control first.
            menu.IsOpen = true;
        }

        private void DoLogout()
        {
            // Clearing the token means later API calls go out anonymously. The saved token on disk
            // is removed by the sign-out menu item, not here, so a failed start-up check keeps it.
            _api.SetToken(null);
            _isLoggedIn = false;
            _currentUser = null;
            _blocks.Clear();
            UpdateUserArea();
            SetStatus("已退出登录");
        }

        private void UpdateUserArea()
        {
            // For example, Credits 120 with IsVip set shows "⭐· 120 分", and the button shows
            // DisplayName.
            if (_isLoggedIn && _currentUser != null)
            {
                UserInfo.Text = string.Format("· {0} 分", _currentUser.Credits);
                if (_currentUser.IsVip) UserInfo.Text = "⭐" + UserInfo.Text;
                UserBtn.Content = _currentUser.DisplayName;
            }
            else
            {
                UserInfo.Text = "(未登录)";
                UserBtn.Content = "登录";
            }
        }

        private async Task ValidateAndLoadAsync()
        {
            try
            {
                var me = await _api.GetMeAsync();
                // A reply that is not Ok or carries no user is treated like a rejected token.
                if (me.Ok && me.User != null)
                {
                    _currentUser = me.User;
                    UpdateUserArea();
                }
                else
                {
                    DoLogout();
                }
            }
            catch (ApiException)
            {
                // The server refused the token. A network failure keeps the user signed in.
                DoLogout();
            }
            catch { }
        }

        // ---------- 云端分类 ----------
        private async Task LoadCloudCategoriesAsync()
        {
            try
            {
                var resp = await _api.GetCategoriesAsync();
                // The old buttons are removed only after the request returns, so a failed request
                // leaves the previous categories in place.
                CloudCategoryList.Children.Clear();

                if (resp != null && resp.Categories != null)
                {
                    foreach (var cat in resp.Categories)
                    {
                        // The slug stored in Tag becomes _currentCategory in Category_Changed.
                        // Only Checked is handled, so unchecking a button does not reload the
                        // list.
                        var btn = new ToggleButton
                        {
                            Content = "  " + cat.Name,
                            Style = (Style)FindResource("CategoryButtonStyle"),
                            Tag = cat.Slug
                        };
                        btn.Checked += Category_Changed;
                        CloudCategoryList.Children.Add(btn);
                    }
                }
            }
            catch (Exception ex)
            {
                SetStatus("加载分类失败: " + ex.Message);
            }
        }

        private void Category_Changed(object sender, RoutedEventArgs e)
        {
            // Unchecking every other button in both the fixed panel and the cloud panel makes them
            // behave as one group. Setting IsChecked to false raises Unchecked, not Checked, so
            // this does not trigger further reloads.
            var btn = sender as ToggleButton;
            if (btn == null) return;

            // 互斥
            foreach (var c in CategoryTree.Children.OfType<ToggleButton>())
                if (c != btn) c.IsChecked = false;
            foreach (var c in CloudCategoryList.Children.OfType<ToggleButton>())
                if (c != btn) c.IsChecked = false;

            // A button with no string Tag falls back to the whole cloud list.
            _currentCategory = btn.Tag as string ?? "ALL";
            LoadBlocksAsync();
        }

        // ---------- 搜索 ----------
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stopping and then starting the timer restarts the 400 ms wait on every keystroke.
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void SearchBtn_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the timer prevents a pending debounce tick from loading the same search a
            // second time.
            _searchTimer.Stop();
            LoadBlocksAsync();
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadBlocksAsync();
        }

        // ---------- 加载 ----------
        private async Task LoadBlocksAsync()
        {
            try
            {
                // The list, selection and preview are cleared before fetching, so a failed load
                // leaves an empty grid with the error in the status line.
                SetStatus("加载中...");
                EmptyHint.Visibility = Visibility.Collapsed;
                _blocks.Clear();
                _selectedBlock = null;
                ClearPreview();

                if (_currentCategory == "FAV")
                {
                    SectionTitle.Text = "⭐ 我的收藏";
                    await LoadFavoritesAsync();
                }
                else if (_currentCategory == "LOCAL")
                {
                    SectionTitle.Text = "📁 本地图库";
                    LoadLocalFiles(SettingsService.LocalLibraryDir);
                }
                else if (_currentCategory == "DESKTOP")
                {
                    SectionTitle.Text = "🖥 桌面浏览";
                    var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    LoadLocalFiles(desktop);
                }
                else
                {
                    // Any key other than the three special ones is a cloud slug. "ALL" means no
                    // category filter.
                    SectionTitle.Text = _currentCategory == "ALL" ? "☁ 全部图块" : ("☁ " + _currentCategory);
                    await LoadCloudBlocksAsync();
                }

                // These summary lines run after every branch and overwrite any status that a
                // branch set.
                BlockCount.Text = _blocks.Count + " 个";
                EmptyHint.Visibility = (_blocks.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
                if (_blocks.Count == 0)
                    SetStatus("没有图块,换个分类试试");
                else
                    SetStatus("已加载 " + _blocks.Count + " 个图块");
            }
            catch (Exception ex)
            {
                SetStatus("加载失败: " + ex.Message);
            }
        }

        private async Task LoadCloudBlocksAsync()
        {
            // Not being signed in only changes the status. The request is still sent without a
            // token.
            if (!_isLoggedIn)
            {
                // 公开图块也可以看,只是有 VIP 限制不能下载
                SetStatus("未登录,只显示公开图块");
            }

            var keyword = SearchBox.Text.Trim();
            // "ALL" is sent as null so that no category filter is applied. Only the first page is
            // requested.
            string cat = _currentCategory == "ALL" ? null : _currentCategory;
            var blocks = await _api.GetBlocksAsync(keyword, cat, "new", 1);
            foreach (var b in blocks) _blocks.Add(b);
            SetServerStatus("在线 ✓");
        }

        private async Task LoadFavoritesAsync()
        {
            // Returning here adds nothing, so LoadBlocksAsync then reports an empty list and
            // replaces this message.
            if (!_isLoggedIn)
            {
                SetStatus("请先登录查看收藏");
                return;
            }
            var blocks = await _api.GetFavoritesAsync();
            foreach (var b in blocks) _blocks.Add(b);
            SetServerStatus("在线 ✓");
        }

        private void LoadLocalFiles(string dir)
        {
            try
            {
                if (!System.IO.Directory.Exists(dir))
                {
                    SetStatus("目录不存在: " + dir);
                    return;
                }
                // Only .dwg files directly inside the folder are listed; subfolders are not
                // searched.
                var files = System.IO.Directory.GetFiles(dir, "*.dwg", System.IO.SearchOption.TopDirectoryOnly);
                foreach (var f in files)
                {
                    // The "LOCAL:" prefix plus the full path marks a local entry. Other methods
                    // use it to skip thumbnails, to allow insertion without sign-in, to refuse
                    // favourites, and to recover the path with Substring(6). Tags holds the path,
                    // so the preview displays it.
                    _blocks.Add(new BlockInfo
                    {
                        Id = "LOCAL:" + f,
                        Name = System.IO.Path.GetFileNameWithoutExtension(f),
                        CategoryName = "本地",
                        Description = "本地文件,未上传到云端",
                        Tags = f
                    });
                }
                SetStatus("本地 " + files.Length + " 个 .dwg 文件");
            }
            catch (Exception ex)
            {
                SetStatus("扫描本地失败: " + ex.Message);
            }
        }

        private void LoadBlockThumbnail(BlockInfo block)
        {
            // Entries with no Id and local files get no thumbnail request.
            if (block == null || string.IsNullOrEmpty(block.Id)) return;
            if (block.Id.StartsWith("LOCAL:")) return;  // 本地文件没缩略图

            var url = _api.GetThumbnailUrl(block.Id, _serverCacheBust);
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(url, UriKind.Absolute);
                // OnLoad caches the image in memory when it loads. DecodePixelWidth decodes it at
                // 200 px wide, keeping its aspect ratio. Freezing makes the bitmap read-only so it
                // can be shared. If any step throws, the block simply keeps no thumbnail.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 200;
                bitmap.EndInit();
                if (bitmap.CanFreeze) bitmap.Freeze();
                // The image is stored on the block itself, so ShowPreview and later clicks reuse
                // it.
                block.ThumbnailImage = bitmap;
            }
            catch { }
        }

        // ---------- 卡片点击 ----------
        private void BlockCard_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe == null) return;
            var block = fe.DataContext as BlockInfo;
            if (block == null) return;

            _selectedBlock = block;
            // The thumbnail is requested before the preview is shown, so the first click on a card
            // already shows its image.
            LoadBlockThumbnail(block);
            ShowPreview(block);

            // On a double click the first click has already selected and previewed the card, so
            // the second click inserts that same block.
            if (e.ClickCount >= 2)
            {
                InsertSelected();
            }
        }

        private void InsertBtn_Click(object sender, RoutedEventArgs e)
        {
            InsertSelected();
        }

        private void InsertSelected()
        {
            if (_selectedBlock == null)
            {
                SetStatus("先在中间选个图块");
                return;
            }
            // Local files can be inserted without signing in. Cloud blocks open the login dialog,
            // and the user must click again after signing in because this returns.
            if (!_isLoggedIn && !_selectedBlock.Id.StartsWith("LOCAL:"))
            {
                MessageBox.Show("请先登录", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                ShowLoginDialog();
                return;
            }
            InsertBlock(_selectedBlock);
        }

        private void ShowPreview(BlockInfo b)
        {
            PreviewName.Text = b.Name;
            PreviewMeta.Text = string.IsNullOrEmpty(b.CategoryName) ? "" : b.CategoryName;
            PreviewDesc.Text = b.Description ?? "";
            PreviewTags.Text = b.Tags ?? "";
            if (b.ThumbnailImage != null)
                PreviewImage.Source = b.ThumbnailImage;
            else
                PreviewImage.Source = null;

            // A VipOnly value of 1 marks the block in the preview by adding a star before its
            // name.
            if (b.VipOnly == 1)
                PreviewName.Text = "⭐ " + b.Name;
        }

        private void ClearPreview()
        {
            PreviewImage.Source = null;
            PreviewName.Text = "(未选择)";
            PreviewMeta.Text = "";
            PreviewDesc.Text = "";
            PreviewTags.Text = "";
        }

        private void InsertBlock(BlockInfo block)
        {
            try
            {
                // The pending fields are set before the command is queued, so they are in place
                // when it runs. Substring(6) removes "LOCAL:", for example "LOCAL:C:\a.dwg"
                // becomes "C:\a.dwg". For cloud blocks the local path is set to null and the Id is
                // added to the recent list.
                if (block.Id.StartsWith("LOCAL:"))
                {
                    InsertCommand.PendingLocalPath = block.Id.Substring(6);
                    InsertCommand.PendingBlockId = "LOCAL";
                    InsertCommand.PendingBlockName = block.Name;
                }
                else
                {
                    InsertCommand.PendingBlockId = block.Id;
                    InsertCommand.PendingBlockName = block.Name;
                    InsertCommand.PendingLocalPath = null;
                    SettingsService.AddRecent(block.Id);
                }

                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // The trailing space in the command string ends the command like Enter. With
                    // no active document nothing is queued and the status is left unchanged.
                    doc.SendStringToExecute("_.CadBlockInsert ", true, false, false);
                    SetStatus("正在插入: " + block.Name);
                }
            }
            catch (Exception ex)
            {
                SetStatus("插入失败: " + ex.Message);
            }
        }

        private void ReplaceBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBlock == null) { SetStatus("先选个图块"); return; }
            if (!_isLoggedIn && !_selectedBlock.Id.StartsWith("LOCAL:"))
            {
                MessageBox.Show("请先登录", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // Replace fills the same pending fields as insert but also sets PendingReplace. It
                // does not record the block as recent and does not open the login dialog.
                if (_selectedBlock.Id.StartsWith("LOCAL:"))
                {
                    InsertCommand.PendingLocalPath = _selectedBlock.Id.Substring(6);
                }
                else
                {
                    InsertCommand.PendingBlockId = _selectedBlock.Id;
                    InsertCommand.PendingLocalPath = null;
                }
                InsertCommand.PendingBlockName = _selectedBlock.Name;
                InsertCommand.PendingReplace = true;

                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    doc.SendStringToExecute("_.CadBlockInsert ", true, false, false);
                    SetStatus("替换: " + _selectedBlock.Name);
                }
            }
            catch (Exception ex)
            {
                SetStatus("替换失败: " + ex.Message);
            }
        }

        // ---------- 顶部按钮 ----------
        private void FavBtn_Click(object sender, RoutedEventArgs e)
        {
            // This only checks the favourites button. Any reload comes from that button's Checked
            // event.
            CatFav.IsChecked = true;
        }

        private async void RecentBtn_Click(object sender, RoutedEventArgs e)
        {
            // _currentCategory is not changed here, so Refresh or a search afterwards reloads the
            // previous category, not the recent list.
            CatAll.IsChecked = false;
            await LoadRecentAsync();
        }

        private async Task LoadRecentAsync()
        {
            try
            {
                var settings = SettingsService.Load();
                var ids = settings.RecentBlockIds ?? new List<string>();
                // When nothing has been used yet, the empty state is shown without contacting the
                // server.
                if (ids.Count == 0)
                {
                    _blocks.Clear();
                    BlockCount.Text = "0 个";
                    SetStatus("还没有用过的图块,先插几个吧");
                    SectionTitle.Text = "🕐 最近使用";
                    EmptyHint.Visibility = Visibility.Visible;
                    EmptyHint.Text = "👆 先在云端分类里双击插入几个图块,这里会自动记住";
                    return;
                }
                SetStatus("加载最近使用...");
                _blocks.Clear();
                SectionTitle.Text = "🕐 最近使用";

                // 从服务端拿所有图块,按 ids 顺序过滤
                var all = await _api.GetBlocksAsync("", null, "new", 1);
                var dict = all.ToDictionary(b => b.Id, b => b);

                // Looping over the saved Ids, rather than over the server list, keeps the saved
                // recent order.
                foreach (var id in ids)
                {
                    BlockInfo b;
                    if (dict.TryGetValue(id, out b))
                        _blocks.Add(b);
                }
                BlockCount.Text = _blocks.Count + " 个";
                EmptyHint.Visibility = (_blocks.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
                SetStatus("最近 " + _blocks.Count + " 个图块");
            }
            catch (Exception ex)
            {
                SetStatus("加载最近失败: " + ex.Message);
            }
        }

        private void BatchBtn_Click(object sender, RoutedEventArgs e)
        {
            // Batch import, paste import and new-block creation all require sign-in and report
            // their progress on the AutoCAD command line.
            if (!_isLoggedIn)
            {
                MessageBox.Show("请先登录");
                return;
            }
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    doc.SendStringToExecute("_.CadBlockBatch ", true, false, false);
                    SetStatus("批量入库中...看 CAD 命令行");
                }
            }
            catch (Exception ex) { SetStatus("批量入库失败: " + ex.Message); }
        }
          /// <summary>
          /// Queues the paste-import command. The user then picks block references at the
          /// command-line prompt.
          /// </summary>
          private void PasteImportBtn_Click(object sender, RoutedEventArgs e)
          {
              if (!_isLoggedIn) { MessageBox.Show("请先登录"); return; }
              try
              {
                  var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                  if (doc != null)
                  {
                      doc.SendStringToExecute("_.CadBlockPaste ", true, false, false);
                      SetStatus("粘贴入库中...按命令行提示选块引用");
                  }
              }
              catch (Exception ex) { SetStatus("粘贴入库失败: " + ex.Message); }
          }

          /// <summary>
          /// Queues the new-block command. The user then selects objects at the command-line
          /// prompt.
          /// </summary>
          private void MakeImportBtn_Click(object sender, RoutedEventArgs e)
          {
              if (!_isLoggedIn) { MessageBox.Show("请先登录"); return; }
              try
              {
                  var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                  if (doc != null)
                  {
                      doc.SendStringToExecute("_.CadBlockMake ", true, false, false);
                      SetStatus("新建图块中...按命令行提示选对象");
                  }
              }
              catch (Exception ex) { SetStatus("新建图块失败: " + ex.Message); }
          }

        private void BlocksArea_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops show the copy cursor. Other data shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void BlocksArea_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;

            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            // The extension check ignores case, so "A.DWG" is accepted. Non-.dwg files in a mixed
            // drop are ignored.
            var dwgs = files.Where(f => f.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)).ToList();
            if (dwgs.Count == 0)
            {
                SetStatus("只支持 .dwg 文件");
                return;
            }

            try
            {
                // CreateDirectory does nothing if the library folder already exists.
                System.IO.Directory.CreateDirectory(SettingsService.LocalLibraryDir);
                int copied = 0;
                foreach (var f in dwgs)
                {
                    var name = System.IO.Path.GetFileName(f);
                    var dest = System.IO.Path.Combine(SettingsService.LocalLibraryDir, name);
                    // A file dropped from the library folder itself is there already: deleting it
                    // before the copy would lose it.
                    if (string.Equals(System.IO.Path.GetFullPath(f), System.IO.Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A library file with the same name is deleted and then replaced by the
                    // dropped file. An exception part-way through stops the remaining copies and
                    // shows only the error.
                    if (System.IO.File.Exists(dest))
                        System.IO.File.Delete(dest);
                    System.IO.File.Copy(f, dest);
                    copied++;
                }
                SetStatus("已导入 " + copied + " 个文件到本地图库");
                // Checking the local category button switches the view to the library that now
                // holds the imported files.
                CatAll.IsChecked = false;
                CatLocal.IsChecked = true;
            }
            catch (Exception ex)
            {
                SetStatus("导入失败: " + ex.Message);
            }
        }

        private async void FavStarBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedBlock == null) { SetStatus("先选个图块"); return; }
            if (!_isLoggedIn) { MessageBox.Show("请先登录"); return; }
            // Favourites are stored on the server by Id, so local entries are refused.
            if (_selectedBlock.Id.StartsWith("LOCAL:")) { SetStatus("本地文件不能收藏"); return; }

            try
            {
                // The server toggles the favourite and returns the new state, and the button label
                // follows that state.
                var resp = await _api.ToggleFavoriteAsync(_selectedBlock.Id);
                if (resp.Ok)
                {
                    FavStarBtn.Content = resp.Favorited ? "★ 已收藏" : "☆ 收藏";
                    SetStatus(resp.Favorited ? "已加入收藏" : "已取消收藏");
                }
                else
                {
                    SetStatus("收藏失败: " + resp.Error);
                }
            }
            catch (Exception ex)
            {
                SetStatus("收藏失败: " + ex.Message);
            }
        }

        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new InputBoxWindow("服务器地址(末尾不要带 /):", "设置", _api.BaseUrl);
            // A cancelled dialog or blank input leaves the address unchanged.
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.Input))
            {
                var url = dlg.Input.Trim();
                _api.BaseUrl = url;
                var s = SettingsService.Load();
                s.ServerUrl = _api.BaseUrl;
                SettingsService.Save(s);
                SetStatus("服务器已设为: " + _api.BaseUrl);
                // 重新加载分类和图块
                LoadCloudCategoriesAsync();
                LoadBlocksAsync();
            }
            dlg.Close();
        }

        private void SetStatus(string msg)
        {
            StatusText.Text = msg;
        }

        /// <summary>
        /// ServerStatus shows the connection state and is set to "在线 ✓" only after a successful
        /// cloud or favourites fetch. StatusText carries all other messages.
        /// </summary>
        private void SetServerStatus(string msg)
        {
            ServerStatus.Text = msg;
        }
    }
}
