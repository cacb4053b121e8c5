using System.Linq;
using System.Windows.Forms;
using TelegramClient.Models;

namespace TelegramClient.Controls
{
    /// <summary>
    /// 聊天列表控制器，负责筛选、搜索、刷新与选中状态保留。
    /// </summary>
    public sealed class ChatListController
    {
        public enum ChatFilter
        {
            All,
            Private,
            Group,
            Channel
        }

        private readonly ListBox _chatList;
        private readonly TextBox _searchTextBox;
        private readonly Func<IReadOnlyList<ChatInfo>> _getChats;
        private readonly Func<long> _getCurrentChatId;
        private ChatFilter _currentFilter = ChatFilter.All;

        public ChatListController(
            ListBox chatList,
            TextBox searchTextBox,
            Func<IReadOnlyList<ChatInfo>> getChats,
            Func<long> getCurrentChatId)
        {
            _chatList = chatList ?? throw new ArgumentNullException(nameof(chatList));
            _searchTextBox = searchTextBox ?? throw new ArgumentNullException(nameof(searchTextBox));
            _getChats = getChats ?? throw new ArgumentNullException(nameof(getChats));
            _getCurrentChatId = getCurrentChatId ?? throw new ArgumentNullException(nameof(getCurrentChatId));
        }

        /// <summary>
        /// 当前聊天筛选类型。
        /// </summary>
        public ChatFilter CurrentFilter => _currentFilter;

        /// <summary>
        /// 设置聊天筛选类型并刷新列表。
        /// </summary>
        public void SetFilter(ChatFilter filter)
        {
            if (_currentFilter == filter)
            {
                return;
            }

            _currentFilter = filter;
            Refresh();
        }

        /// <summary>
        /// 根据标签索引设置聊天筛选类型。
        /// 0=全部 1=私聊 2=群组 3=频道
        /// </summary>
        public void SetFilterByTabIndex(int selectedIndex)
        {
            var filter = selectedIndex switch
            {
                0 => ChatFilter.All,
                1 => ChatFilter.Private,
                2 => ChatFilter.Group,
                3 => ChatFilter.Channel,
                _ => ChatFilter.All
            };

            SetFilter(filter);
        }

        /// <summary>
        /// 根据当前筛选与搜索条件刷新聊天列表。
        /// </summary>
        public void Refresh()
        {
            var currentChatIdBeforeRefresh = _getCurrentChatId();
            var keyword = _searchTextBox.Text.Trim();
            IEnumerable<ChatInfo> filteredChats = _getChats();

            filteredChats = ApplyFilter(filteredChats);

            if (!string.IsNullOrWhiteSpace(keyword))
            {
                filteredChats = filteredChats.Where(chat =>
                    !string.IsNullOrWhiteSpace(chat.Title) &&
                    chat.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            }

            var filteredChatArray = filteredChats.ToArray();

            _chatList.BeginUpdate();
            try
            {
                _chatList.Items.Clear();

                foreach (var chat in filteredChatArray)
                {
                    _chatList.Items.Add(chat);
                }

                RestoreSelection(currentChatIdBeforeRefresh);
            }
            finally
            {
                _chatList.EndUpdate();
            }

            _chatList.Invalidate();
        }

        private IEnumerable<ChatInfo> ApplyFilter(IEnumerable<ChatInfo> chats)
        {
            return _currentFilter switch
            {
                ChatFilter.Private => chats.Where(chat => chat.Category == ChatCategory.Private),
                ChatFilter.Group => chats.Where(chat => chat.Category == ChatCategory.Group),
                ChatFilter.Channel => chats.Where(chat => chat.Category == ChatCategory.Channel),
                _ => chats
            };
        }

        private void RestoreSelection(long selectedChatId)
        {
            if (selectedChatId == 0)
            {
                return;
            }

            for (var i = 0; i < _chatList.Items.Count; i++)
            {
                if (_chatList.Items[i] is ChatInfo item && item.ChatId == selectedChatId)
                {
                    _chatList.SelectedIndex = i;
                    return;
                }
            }
        }
    }
}
