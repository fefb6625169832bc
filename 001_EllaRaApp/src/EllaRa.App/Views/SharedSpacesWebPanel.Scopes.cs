/*
 * Small scope objects hold the values that the shared-spaces panel's UI callbacks need, each
 * linked to its parent so a handler can reach the panel and its SharedWorkspaceEditor. Member
 * scopes chain to a group and then to the editor scope, and extra-group scopes chain through a
 * row, an agent match and an extra agent to the editor scope. Handlers either change the editor or
 * set the panel's pending extra fields (_extraEditorAgent, _extraGroup, _extraMode), then rebuild
 * the view with RefreshEditor or RefreshAdvanced. Member and leader changes queue the rebuild on
 * the dispatcher instead of running it at once.
 */
using System.Windows;
using System.Windows.Controls;
using EllaRa.App;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System;
using System.Collections.Generic;

#pragma warning disable 1591

namespace EllaRa.App.Views
{
    public partial class SharedSpacesWebPanel : DialogPanel, IComponentConnector
    {
        private sealed class EditorScope
        {
            public SharedSpacesWebPanel panel;
            public SharedWorkspaceEditor editor;

            /// <summary>
            /// Pairs the agent id with the display name the panel gives it through NameFor.
            /// </summary>
            internal (string, string) AgentOption(string agent)
            {
                return (agent, panel.NameFor(agent));
            }

            /// <summary>
            /// Used as a filter that drops the editor's current leader from a list of agents.
            /// </summary>
            internal bool IsNotLeader(string agent)
            {
                return agent != editor.Leader;
            }

            internal void CancelExtraEditor()
            {
                // Clearing the pending agent closes the extra editor, and RefreshAdvanced redraws
                // without it.
                panel._extraEditorAgent = null;
                panel.RefreshAdvanced();
            }

            internal void SetExtraGroup(string value)
            {
                panel._extraGroup = value;
            }

            internal void OnReadOnlyChecked(object a, RoutedEventArgs b)
            {
                // Stores "r" until AddExtra reads _extraMode.
                panel._extraMode = "r";
            }

            internal void OnReadWriteChecked(object a, RoutedEventArgs b)
            {
                // Stores "rw" until AddExtra reads _extraMode.
                panel._extraMode = "rw";
            }
        }

        private sealed class GroupScope
        {
            public string name;
            public EditorScope scope;

            internal void RemoveGroup()
            {
                scope.editor.RemoveGroup(name);
                scope.panel.RefreshEditor();
            }

            internal void AddMember(string value)
            {
                // An empty value adds nothing and skips the refresh.
                if (value.Length > 0) {
                    scope.editor.AddGroupMember(name, value);
                    // BeginInvoke queues the rebuild, so it runs after the current callback
                    // returns rather than inside it.
                    scope.panel.Dispatcher.BeginInvoke(new Action(scope.panel.RefreshEditor));
                }
            }

            internal void SetLeader(string value)
            {
                scope.editor.SetGroupLeader(name, value);
                scope.panel.Dispatcher.BeginInvoke(new Action(scope.panel.RefreshEditor));
            }
        }

        private sealed class MemberScope
        {
            public string member;
            public GroupScope group;

            internal void RemoveMember()
            {
                group.scope.editor.RemoveGroupMember(group.name, member);
                group.scope.panel.RefreshEditor();
            }
        }

        private sealed class ExtraAgentScope
        {
            public string extraAgent;
            public EditorScope editorScope;

            internal void AddExtra()
            {
                // Uses the group and mode chosen earlier through SetExtraGroup and the mode
                // handlers, then closes the editor.
                editorScope.editor.AddExtra(extraAgent, editorScope.panel._extraGroup, editorScope.panel._extraMode);
                editorScope.panel._extraEditorAgent = null;
                editorScope.panel.RefreshAdvanced();
            }
        }

        private sealed class AgentMatchScope
        {
            public string agent;
            public ExtraAgentScope extraScope;

            internal bool MatchesAgent(WebShareExtra extra)
            {
                // Matches by exact agent id.
                return extra.Agent == agent;
            }
        }

        private sealed class ExtraRowScope
        {
            public string id;
            public IReadOnlyList<WebShareGroup> choices;
            public AgentMatchScope matchScope;

            internal void OnEditExtra(object a, RoutedEventArgs b)
            {
                matchScope.extraScope.editorScope.panel._extraEditorAgent = id;
                // Opening the editor defaults to the first group and read-only mode, so choices
                // must hold at least one group.
                matchScope.extraScope.editorScope.panel._extraGroup = choices[0].Name;
                matchScope.extraScope.editorScope.panel._extraMode = "r";
                matchScope.extraScope.editorScope.panel.RefreshAdvanced();
            }
        }

        private sealed class ExtraGroupScope
        {
            public string group;
            public ExtraRowScope row;

            internal void RemoveExtra()
            {
                // Removes only the entry for this id and group pair.
                row.matchScope.extraScope.editorScope.editor.RemoveExtra(row.id, group);
                row.matchScope.extraScope.editorScope.panel.RefreshAdvanced();
            }
        }
    }
}
