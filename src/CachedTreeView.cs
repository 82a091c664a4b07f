/*
 * Lets callers rebuild a two-level tree repeatedly without clearing it: root nodes are cached by
 * tag, and child nodes are cached by a combined "rootTag|childTag" key, so repeated get-or-create
 * calls reuse existing nodes and only change text that differs. Removal methods take the set of
 * tags that should remain and delete other nodes from both the tree and the caches. A cached node
 * that no longer belongs to this view is dropped and recreated on the next lookup. Batch calls
 * nest, and double buffering is enabled through both WinForms styles and the native tree-view
 * extended style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;

namespace ObveZa
{
    /// <summary>
    /// 性能优先的树控件：数据缓存 + 增量更新 + 双缓冲
    /// </summary>
    public class CachedTreeView : TreeView
    {
        // Win32 常量（用于双缓冲）
        private const int TV_FIRST = 0x1100;
        private const int TVM_SETEXTENDEDSTYLE = TV_FIRST + 44;
        private const int TVM_GETEXTENDEDSTYLE = TV_FIRST + 45;
        private const int TVS_EX_DOUBLEBUFFER = 0x0004;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Holds only nodes added to this view's top-level Nodes, keyed by the same string stored
        /// in each node's Tag.
        /// </summary>
        private readonly Dictionary<string, TreeNode> _rootByTag = new Dictionary<string, TreeNode>();
        /// <summary>
        /// Keys come from BuildChildKey; RemoveChildrenByRoot finds a root's children by matching
        /// the "rootTag|" prefix of these keys.
        /// </summary>
        private readonly Dictionary<string, TreeNode> _childByKey = new Dictionary<string, TreeNode>();
        /// <summary>
        /// Nesting depth of BeginBatch/EndBatch. Begin, Begin, End, End calls BeginUpdate only on
        /// 0→1 and EndUpdate only on 1→0.
        /// </summary>
        private int _batchCount;

        public CachedTreeView()
        {
            // 基础优化：双缓冲 + 预绘制
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            HideSelection = false; // 保持选中高亮可见
        }

        /// <summary>
        /// Runs whenever the native handle is created, so a recreated handle gets the extended
        /// style again.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // WinForms 层双缓冲（减少闪烁）
            try
            {
                DoubleBuffered = true;
            }
            catch
            {
            }

            // Win32 扩展样式（再加一层双缓冲）
            try
            {
                // Reads the current extended style and ORs in the double-buffer bit. Passing that
                // bit as the wParam mask limits the change to that one flag.
                int ex = (int)SendMessage(Handle, TVM_GETEXTENDEDSTYLE, IntPtr.Zero, IntPtr.Zero);
                int updated = ex | TVS_EX_DOUBLEBUFFER;
                SendMessage(Handle, TVM_SETEXTENDEDSTYLE, (IntPtr)TVS_EX_DOUBLEBUFFER, (IntPtr)updated);
            }
            catch
            {
            }
        }

        // 外部批量更新：减少重绘次数
        public void BeginBatch()
        {
            if (_batchCount == 0)
            {
                BeginUpdate();
            }
            _batchCount++;
        }

        public void EndBatch()
        {
            // An unmatched EndBatch is ignored, so the count never goes below zero.
            if (_batchCount <= 0)
            {
                return;
            }
            _batchCount--;
            if (_batchCount == 0)
            {
                EndUpdate();
            }
        }

        // 根据 Tag 获取或创建根节点（缓存命中避免重建）
        public TreeNode GetOrCreateRoot(string rootTag, string text)
        {
            if (string.IsNullOrEmpty(rootTag))
            {
                return null;
            }

            TreeNode node;
            if (_rootByTag.TryGetValue(rootTag, out node))
            {
                // A node that was removed outside this class, for example by clearing Nodes
                // directly, has a TreeView other than this one. Its stale entry is dropped so a
                // fresh node is built below.
                if (node == null || node.TreeView != this)
                {
                    _rootByTag.Remove(rootTag);
                    node = null;
                }
            }

            if (node == null)
            {
                // The Tag holds the root tag string, which GetOrCreateChild reads back to form
                // child keys.
                node = new TreeNode(text) { Tag = rootTag };
                Nodes.Add(node);
                _rootByTag[rootTag] = node;
            }
            else
            {
                // The text is assigned only when it differs, which avoids needless node updates.
                if (!string.Equals(node.Text, text))
                {
                    node.Text = text;
                }
            }

            return node;
        }

        // 根据（rootTag, childTag）获取或创建子节点
        public TreeNode GetOrCreateChild(TreeNode root, string childTag, string text)
        {
            if (root == null || root.Tag == null)
            {
                return null;
            }

            // The key is derived from the root's Tag, so it matches the rootTag passed to
            // GetOrCreateRoot.
            string rootTag = root.Tag.ToString();
            string key = BuildChildKey(rootTag, childTag);

            TreeNode node;
            if (_childByKey.TryGetValue(key, out node))
            {
                if (node == null || node.TreeView != this)
                {
                    _childByKey.Remove(key);
                    node = null;
                }
            }

            if (node == null)
            {
                // The child's Tag holds only childTag, not the combined key.
                node = new TreeNode(text) { Tag = childTag };
                root.Nodes.Add(node);
                _childByKey[key] = node;
            }
            else
            {
                if (!string.Equals(node.Text, text))
                {
                    node.Text = text;
                }
            }

            return node;
        }

        // 确保节点处于展开状态（已展开则不做处理）
        public void EnsureExpanded(TreeNode node)
        {
            if (node == null)
            {
                return;
            }
            try
            {
                // An already-expanded node is left alone. Any exception from Expand is swallowed.
                if (!node.IsExpanded)
                {
                    node.Expand();
                }
            }
            catch
            {
            }
        }

        // 仅更新根节点文本（例如计数），不触发子树重建
        public bool UpdateRootText(string rootTag, string text, Color? foreColor = null)
        {
            TreeNode root;
            // Only updates an existing, still-attached root and returns false otherwise; it never
            // creates a node.
            if (_rootByTag.TryGetValue(rootTag, out root) && root != null && root.TreeView == this)
            {
                if (!string.Equals(root.Text, text))
                {
                    root.Text = text;
                }
                if (foreColor.HasValue)
                {
                    // The color is changed only when a value is supplied, so the default null
                    // keeps the current ForeColor.
                    try { root.ForeColor = foreColor.Value; } catch { }
                }
                return true;
            }
            return false;
        }

        // 只移除不再需要的根节点（例如车间数量减少）
        public void RemoveMissingRoots(HashSet<string> desiredRootTags)
        {
            if (desiredRootTags == null)
            {
                return;
            }
            // The list is built first so entries can be removed from _rootByTag inside the loop.
            var toRemove = _rootByTag.Keys.Where(k => !desiredRootTags.Contains(k)).ToList();
            foreach (var key in toRemove)
            {
                TreeNode node;
                if (_rootByTag.TryGetValue(key, out node))
                {
                    try
                    {
                        if (node != null)
                        {
                            node.Remove();
                        }
                    }
                    catch
                    {
                    }
                }
                _rootByTag.Remove(key);
                // Passing null drops every cached child entry under the removed root.
                RemoveChildrenByRoot(key, null);
            }
        }

        // 只移除某个根下不再需要的子节点（例如仪表被删除）
        public void RemoveMissingChildren(string rootTag, HashSet<string> desiredChildTags)
        {
            RemoveChildrenByRoot(rootTag, desiredChildTags);
        }

        // 清空缓存（避免悬挂引用）
        public void ClearCache()
        {
            // Nodes stay in the tree. Later get-or-create calls no longer find them and add new
            // nodes.
            _rootByTag.Clear();
            _childByKey.Clear();
        }

        private void RemoveChildrenByRoot(string rootTag, HashSet<string> desiredChildTags)
        {
            if (string.IsNullOrEmpty(rootTag))
            {
                return;
            }
            // The separator is part of the prefix, so the root "A" does not match the key "AB|x".
            string prefix = rootTag + "|";
            var removeKeys = new List<string>();
            // Keys are collected first because removing entries while enumerating the dictionary
            // would throw.
            foreach (var key in _childByKey.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    if (desiredChildTags == null)
                    {
                        removeKeys.Add(key);
                        continue;
                    }
                    // For example, key "W1|M3" with prefix "W1|" gives the childTag "M3".
                    string childTag = key.Substring(prefix.Length);
                    if (!desiredChildTags.Contains(childTag))
                    {
                        removeKeys.Add(key);
                    }
                }
            }

            foreach (var key in removeKeys)
            {
                TreeNode node;
                if (_childByKey.TryGetValue(key, out node))
                {
                    try
                    {
                        if (node != null)
                        {
                            node.Remove();
                        }
                    }
                    catch
                    {
                    }
                }
                _childByKey.Remove(key);
            }
        }

        private static string BuildChildKey(string rootTag, string childTag)
        {
            // A null tag becomes empty, so a null childTag and "" map to the same key.
            return string.Format("{0}|{1}", rootTag ?? string.Empty, childTag ?? string.Empty);
        }
    }
}
