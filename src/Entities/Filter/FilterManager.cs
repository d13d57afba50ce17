/*
 * Narrows entity hierarchies, held as FilteredCheck trees, through a chain of nested filters one
 * level at a time. Each level ages the status marks, tests nodes against its filter, marks
 * ancestors, marks rejected branches and rebuilds the trees without them. Afterwards every
 * root-to-leaf path is cloned into its own chain, and the chains are merged back by node Id into
 * EntityBaseSerializerProxy trees, with unvalidated nodes either dropped or kept. The statuses on
 * the nodes are the state passed between steps, so the order of the steps matters.
 */
namespace FendaVia.Influx.ScriptingEngine.Entities.Filter
{
    using FendaVia.Em2s;
    using FendaVia.Influx.ScriptingEngine;

    /// <summary>
    /// Class utility that will generate entity hierarchy instance filled with filtering <see cref="IEntityFilter"/>  criteria 
    /// </summary>
    internal static class FilterManager
    {
        /// <summary>
        /// Stops with an empty list as soon as a level leaves no node marked
        /// ValidatedByCurrentFilter. The first level changes statuses on the caller's nodes in
        /// place; later levels work on the trees each pass rebuilds.
        /// </summary>
        public static IReadOnlyList<EntityBaseSerializerProxy> GetFilteredHierarchy(List<FilteredCheck<EntityBaseSerializerProxy>> proxies, INestedFilter filter, bool removeIntermediateParents = true)
        {
            var toFilter = proxies;

            var appliedFilter = GetConsecutiveFiltersToApply(filter);

            for (int i = 0; i < appliedFilter.Count; i++)
            {
                var isFirstFilter = i == 0;
                toFilter = ApplyFilter(toFilter, appliedFilter[i], isFirstFilter, isFirstFilter ? null : appliedFilter[i - 1]);
                if (!HasAnyCurrentlyValidatedNode(toFilter))
                {
                    return new List<EntityBaseSerializerProxy>();
                }
            }


            // Splits each tree into one chain per leaf, cloned from the leaf up, and keeps each
            // chain's root; a tree with three leaves yields three chains.
            var resultTree = toFilter
                                .SelectMany(SeparateBranches)
                                .Select(CloneSeparatedBranch)
                                .Select(GetRootNode)
                                .ToList();

            if (removeIntermediateParents)
            {
                return ExtractThenMerge(resultTree);
            }
            return MergeThenExtract(resultTree);

        }

        /// <summary>
        /// Folds each branch into fakeRoot with Merge and returns fakeRoot's children, so the fake
        /// root never appears in the result. Merge follows only the first child per level, which
        /// suits single-path branches. Null or empty input gives an empty list.
        /// </summary>
        public static IReadOnlyList<T> MergeSeparatedBranches<T>(List<T> entitiesProxies, T fakeRoot) where T : INode<T>
        {
            if (entitiesProxies == null || entitiesProxies.Count == 0)
            {
                return new List<T>(0);
            }

            foreach (T proxy in entitiesProxies.ToArray())
            {
                fakeRoot = Merge(fakeRoot, proxy);
            }

            return fakeRoot.Children;
        }

        private static IReadOnlyList<EntityBaseSerializerProxy> ExtractThenMerge(List<FilteredCheck<EntityBaseSerializerProxy>> highestParentsBranches)
        {
            return RemoveDuplicateChildren(
                MergeSeparatedBranches(
                    highestParentsBranches
                        .SelectMany(branch => ExtractAllEntitiesProxies(branch, true))
                        .ToList(),
                    new FillerEntityBaseSerializerProxy(new FillerEntityBase())));
        }

        /// <summary>
        /// Replaces every Children list, depth-first, with its distinct items by record equality.
        /// Extraction appends into each proxy object's own Children list, so an object occurring in
        /// several chains can end up holding the same child twice.
        /// </summary>
        private static IReadOnlyList<EntityBaseSerializerProxy> RemoveDuplicateChildren(IEnumerable<EntityBaseSerializerProxy> mergedSeparatedBranches)
        {
            foreach (var branch in mergedSeparatedBranches)
            {
                branch.Children = branch.Children.Distinct().ToList();
                RemoveDuplicateChildren(branch.Children);
            }
            return mergedSeparatedBranches.ToList();
        }
        private static IReadOnlyList<EntityBaseSerializerProxy> MergeThenExtract(List<FilteredCheck<EntityBaseSerializerProxy>> highestParentsBranches)
        {
            return MergeSeparatedBranches(highestParentsBranches, new FillerFilteredCheck(new FillerEntityBaseSerializerProxy(new FillerEntityBase())))
                .SelectMany(branch => ExtractAllEntitiesProxies(branch, false))
                .ToList();
        }

        /// <summary>
        /// Get consecutive <see cref="INestedFilter"/> to apply from main filter retrieved from API request.
        /// </summary>
        private static List<INestedFilter> GetConsecutiveFiltersToApply(INestedFilter filter)
        {
            // Filling consecutive/sequenced filter level to apply progressively for entity hierarchy, normally built from API request.
            // Each previous parsed level, marked as FilterCheckStatus.ValidatedByLastFilter, get filtered/checked against an additionnal,
            // consecutive filter !
            var filtered = new List<INestedFilter>() { filter };
            // Follows NextLevelFilter until null, so the list order is the order in which levels
            // are applied; a filter with no next level yields one item.
            for (INestedFilter nextLevelFilter = filter.NextLevelFilter; nextLevelFilter != null; nextLevelFilter = nextLevelFilter.NextLevelFilter)
            {
                filtered.Add(nextLevelFilter);
            }

            return filtered;
        }

        private static List<FilteredCheck<EntityBaseSerializerProxy>> ApplyFilter(List<FilteredCheck<EntityBaseSerializerProxy>> proxies, INestedFilter filter, bool isFirst, INestedFilter? previousFilter)
        {
            // Aging the marks first makes this level's matches the only ValidatedByCurrentFilter
            // nodes, which the marking and pruning steps after it rely on.
            proxies = ResetMarking(proxies);
            proxies = FilterAtThisLevel(proxies, filter, !isFirst, previousFilter);
            proxies = MarkParents(proxies);
            proxies = MarkPrune(proxies);
            proxies = DeleteMarkedToPrune(proxies);
            return proxies;
        }

        private static List<FilteredCheck<EntityBaseSerializerProxy>> SeparateBranches(FilteredCheck<EntityBaseSerializerProxy> entityProxy)
        {
            List<FilteredCheck<EntityBaseSerializerProxy>> branches = new();

            if (entityProxy.Children.Count > 0)
            {
                foreach (FilteredCheck<EntityBaseSerializerProxy> child in entityProxy.Children)
                {
                    branches.AddRange(SeparateBranches(child));
                }
            }
            else
            {
                branches.Add(entityProxy);
            }

            return branches;
        }

        /// <summary>
        /// Clones the node with its status, then recursively clones its parent and attaches the
        /// clone beneath it, giving a chain from a new root down to this node: leaf C under B under
        /// A becomes A'→B'→C'.
        /// </summary>
        private static FilteredCheck<EntityBaseSerializerProxy> CloneSeparatedBranch(FilteredCheck<EntityBaseSerializerProxy> entityProxy)
        {
            var cloned = entityProxy.CloneWithStatus();
            if (entityProxy.Parent != null)
            {
                cloned.Parent = CloneSeparatedBranch(entityProxy.Parent);
                cloned.Parent.AddChild(cloned);
            }
            return cloned;
        }

        private static FilteredCheck<EntityBaseSerializerProxy> GetRootNode(FilteredCheck<EntityBaseSerializerProxy> entityProxy)
        {
            var rootNode = entityProxy;
            while (rootNode.Parent != null)
            {
                rootNode = rootNode.Parent;
            }
            return rootNode;
        }

        /// <summary>
        /// Searching recursively (up) for the specified node IDs.
        /// </summary>
        private static T? FindNode<T>(T branchToFindIn, T nodeToFind) where T : INode<T>
        {
            // Pre-order depth-first search through Children for the first node with the same Id,
            // or default when none matches; only Ids are compared.
            T? nodeFound = default;
            if (branchToFindIn.Id == nodeToFind.Id)
            {
                return branchToFindIn;
            }
            foreach (var child in branchToFindIn.Children)
            {
                // /!\ Recursive call up &Return
                nodeFound = FindNode(child, nodeToFind);
                if (nodeFound != null)
                {
                    return nodeFound;
                }
            }
            return nodeFound;
        }

        /// <summary>
        /// Searching recursively (down) to find the most parent matching corresponding child for the specified node ID.
        /// </summary>
        private static (T? corresponding, T? existingCorresponding) FindCorrespondingChild<T>(T nodeSearched, T foundNodeInReferenceBranch) where T : INode<T>
        {
            // Walks down both trees in step, following only the first child of nodeSearched and
            // looking it up by Id among the reference node's direct children. The first unmatched
            // child is appended, with its subtree, to the reference node and returned with null;
            // if nodeSearched runs out of children first, both are default. Example: reference
            // A→B→C, searched A→B→D starting at A: B matches, D is missing under B, so the
            // reference becomes A→B→{C,D}.
            T? nodeSearchChild = default;
            var keepSearching = true;
            T? nodeFoundInReferenceBranch = default;

            while (keepSearching)
            {
                nodeSearchChild = nodeSearched.Children.FirstOrDefault();
                if (nodeSearchChild == null)
                {
                    return (default, default);
                }

                // Try to find corresponding node in the branch to merge into.
                nodeFoundInReferenceBranch = foundNodeInReferenceBranch.Children.Find(node => node.Id == nodeSearchChild.Id);

                if (nodeFoundInReferenceBranch == null)
                {
                    // The searched branch's own node is appended, not a copy, so both trees now
                    // share it.
                    foundNodeInReferenceBranch.Children.Add(nodeSearchChild);
                }

                keepSearching = nodeFoundInReferenceBranch != null;
                if (nodeFoundInReferenceBranch != null)  // Continue to search deeper in hierarchy from both node
                {
                    foundNodeInReferenceBranch = nodeFoundInReferenceBranch;
                    nodeSearched = nodeSearchChild;
                }
            };

            // finally exits the first "while" loop, then we reached the most parent existing child found, since no corresponding child one existed at the last iteration.
            return (nodeSearchChild, nodeFoundInReferenceBranch);
        }

        /// <summary>
        /// Finds the branch's node in the reference tree by Id and lets FindCorrespondingChild
        /// attach the first part the reference lacks; a branch whose node is found nowhere is
        /// appended whole under the reference root. The reference tree is changed in place.
        /// </summary>
        private static T Merge<T>(T referenceNode, T nodeToMerge) where T : INode<T>
        {
            var nodeToSearchChildIn = nodeToMerge;

            while (nodeToSearchChildIn != null)
            {
                var foundNodeInReferenceBranch = FindNode(referenceNode, nodeToSearchChildIn);                            // Search corresponding parent node in reference branch.

                if (foundNodeInReferenceBranch != null)
                {

                    (T? corresponding, T? existingCorresponding) = FindCorrespondingChild(nodeToSearchChildIn, foundNodeInReferenceBranch);                         // Search corresponding child node in reference branch : if not found, add this one then return.

                    // A null here means the branch has ended or its missing part is already
                    // attached, so merging is done.
                    if (corresponding == null || existingCorresponding == null)
                    {
                        return referenceNode;
                    }

                    nodeToSearchChildIn = corresponding.Children.FirstOrDefault();
                }
                else
                {
                    // Nodes without corresponding parent is added to reference : set it below reference root node and ends the process.
                    referenceNode.Children.Add(nodeToMerge);
                    break;
                }
            }

            return referenceNode;
        }

        /// <summary>
        /// Depth-first search for any node matched by the level just applied; an empty list gives
        /// false.
        /// </summary>
        private static bool HasAnyCurrentlyValidatedNode(List<FilteredCheck<EntityBaseSerializerProxy>> proxies)
        {
            foreach (FilteredCheck<EntityBaseSerializerProxy> proxy in proxies)
            {
                if (proxy.Status == FilterCheckStatus.ValidatedByCurrentFilter)
                {
                    return true;
                }

                if (HasAnyCurrentlyValidatedNode(proxy.Children))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Converts a FilteredCheck tree into EntityBaseSerializerProxy trees under a throwaway
        /// filler root and returns its children, so skipped nodes can yield several top-level
        /// proxies. Children go into each proxy.Object's own Children list, not into a copy.
        /// </summary>
        private static List<EntityBaseSerializerProxy> ExtractAllEntitiesProxies(FilteredCheck<EntityBaseSerializerProxy> proxy, bool removeIntermediateParents)
        {
            EntityBaseSerializerProxy root = new EntityBaseSerializerProxy(new FillerEntityBase()); // to return a new list type of EntityBaseSerializerProxy, create a fake root.

            if (removeIntermediateParents)
            {
                ExtractAllEntitiesProxiesRemovingIntermediates(proxy, root);
            }
            else
            {
                root.Children.Add(proxy.Object);
                root.Children.Last().Children.AddRange(proxy.Children.SelectMany(child => ExtractAllEntitiesProxies(child, removeIntermediateParents)));
            }

            return root.Children;
        }

        private static void ExtractAllEntitiesProxiesRemovingIntermediates(FilteredCheck<EntityBaseSerializerProxy> proxy, EntityBaseSerializerProxy root)
        {
            // Nodes not carrying one of the three validated marks are skipped and their extracted
            // children are lifted into their place:
            // A(ParentOfValidated)→B(ValidatedByLastFilter)→C(ValidatedByCurrentFilter) extracts
            // to B→C.
            if (!IsOneOfValidStatuses(proxy.Status))
            {
                root.Children.AddRange(proxy.Children.SelectMany(child => ExtractAllEntitiesProxies(child, true)));
                return;
            }

            root.Children.Add(proxy.Object);
            root.Children.Last().Children.AddRange(proxy.Children.SelectMany(child => ExtractAllEntitiesProxies(child, true)));
        }

        /// <summary>
        /// Marks one level in place. In wait mode the walk only descends, rejecting leaves, until
        /// it passes a ValidatedByLastFilter node, so this level matches only inside previous-level
        /// matches. Otherwise a node still at None that the filter accepts becomes
        /// ValidatedByCurrentFilter and its subtree is not visited, an unaccepted leaf is Rejected,
        /// and any other node is searched through its children.
        /// </summary>
        private static List<FilteredCheck<EntityBaseSerializerProxy>> FilterAtThisLevel(List<FilteredCheck<EntityBaseSerializerProxy>> proxies, INestedFilter filter, bool waitUntilLastValidatedFound, INestedFilter? previousFilter)
        {
            foreach (FilteredCheck<EntityBaseSerializerProxy> proxy in proxies)
            {
                if (waitUntilLastValidatedFound)
                {
                    CrawlUntilLastValidatedFound(proxy, filter, previousFilter);
                }
                else if (proxy.Status == FilterCheckStatus.None && filter.IsAccepted(proxy.Object.Entity))
                {
                    CheckPreviousFilterToValidateMultipleOnParentNodes(proxy, previousFilter);
                }
                else if (proxy.Children.Count == 0)
                {
                    proxy.Status = FilterCheckStatus.Rejected;
                }
                else
                {
                    FilterAtThisLevel(proxy.Children, filter, false, previousFilter);
                }
            }

            return proxies;

            void CheckPreviousFilterToValidateMultipleOnParentNodes(FilteredCheck<EntityBaseSerializerProxy> proxy, INestedFilter? previousFilter)
            {
                proxy.Status = FilterCheckStatus.ValidatedByCurrentFilter;

                // Ancestors between a new match and the nearest already validated ancestor are
                // marked ValidatedByLastFilter when the previous level's filter accepts them, so
                // several nested ancestors can count as previous-level matches. Example:
                // R(ValidatedByLastFilter)→X→Y, with Y matching now and X accepted by the previous
                // filter: X is marked, then the walk stops at R.
                if (previousFilter is { })
                {
                    for (var parent = proxy.Parent; parent != null; parent = parent.Parent)
                    {
                        if (IsOneOfValidStatuses(parent.Status))
                        {
                            break;
                        }

                        if (previousFilter.IsAccepted(parent.Object.Entity))
                        {
                            parent.Status = FilterCheckStatus.ValidatedByLastFilter;
                        }
                    }
                }
            }

            void CrawlUntilLastValidatedFound(FilteredCheck<EntityBaseSerializerProxy> proxy, INestedFilter nextFilter, INestedFilter? previousFilter)
            {
                // A leaf reached before any previous-level match cannot match this level; the
                // children of a ValidatedByLastFilter node are filtered normally.
                if (proxy.Children.Count == 0)
                {
                    proxy.Status = FilterCheckStatus.Rejected;
                }
                else
                {
                    FilterAtThisLevel(proxy.Children, nextFilter, proxy.Status != FilterCheckStatus.ValidatedByLastFilter, previousFilter);
                }
            }
        }

        // Changes status on proxies to validate those validated marked previously then reset last consecutive filter marking to previous validated status.
        private static List<FilteredCheck<EntityBaseSerializerProxy>> ResetMarking(List<FilteredCheck<EntityBaseSerializerProxy>> proxies)
        {
            // Ages marks depth-first: ValidatedByCurrentFilter becomes ValidatedByLastFilter, that
            // becomes ValidatedByPreviousFilter, and every other mark, ValidatedByPreviousFilter
            // included, returns to None. A match thus stays valid for its own level and the next
            // two.
            foreach (FilteredCheck<EntityBaseSerializerProxy> proxy in proxies)
            {
                if (proxy.Status == FilterCheckStatus.ValidatedByCurrentFilter)
                {
                    proxy.Status = FilterCheckStatus.ValidatedByLastFilter;
                }
                else if (proxy.Status == FilterCheckStatus.ValidatedByLastFilter)
                {
                    proxy.Status = FilterCheckStatus.ValidatedByPreviousFilter;
                }
                else
                {
                    proxy.Status = FilterCheckStatus.None;
                }

                ResetMarking(proxy.Children);
            }

            return proxies;
        }

        /// <summary>
        /// For each node matched at this level, marks the unbroken run of None ancestors above it
        /// as ParentOfValidated, stopping at the first ancestor with another mark.
        /// </summary>
        private static List<FilteredCheck<EntityBaseSerializerProxy>> MarkParents(List<FilteredCheck<EntityBaseSerializerProxy>> proxies)
        {
            foreach (FilteredCheck<EntityBaseSerializerProxy> proxy in proxies)
            {
                if (proxy.Status == FilterCheckStatus.ValidatedByCurrentFilter)
                {
                    MarkParents(proxy, filtered => filtered.Status == FilterCheckStatus.None, FilterCheckStatus.ParentOfValidated);
                }

                MarkParents(proxy.Children);
            }

            return proxies;
        }

        /// <summary>
        /// Starts at the parent, so the node itself is never changed; the first ancestor failing
        /// the condition ends the walk.
        /// </summary>
        private static void MarkParents<T>(FilteredCheck<T> filtered, Func<FilteredCheck<T>, bool> conditionForMarking, FilterCheckStatus markingStatus) where T : class, INode<T>
        {
            for (var parent = filtered.Parent; parent != null && conditionForMarking(parent); parent = parent.Parent)
            {
                parent.Status = markingStatus;
            }
        }

        // Depth-first search
        private static bool HasCurrentValidatedChild(FilteredCheck<EntityBaseSerializerProxy> proxy)
        {
            // The node's own status is not checked, only its descendants at any depth.
            foreach (FilteredCheck<EntityBaseSerializerProxy> child in proxy.Children)
            {
                if (child.Status == FilterCheckStatus.ValidatedByCurrentFilter || HasCurrentValidatedChild(child))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Subtrees of this level's matches are skipped. Example: R→A→L1 with L1 Rejected and
        /// R→B→L2 with L2 matched: starting from L1, A has no matched descendant and is Rejected,
        /// while R has L2 below it, so the walk stops and R survives.
        /// </summary>
        private static List<FilteredCheck<EntityBaseSerializerProxy>> MarkPrune(List<FilteredCheck<EntityBaseSerializerProxy>> proxies)
        {
            foreach (FilteredCheck<EntityBaseSerializerProxy> proxy in proxies)
            {
                if (proxy.Status != FilterCheckStatus.ValidatedByCurrentFilter)
                {
                    // === Rejected (FilterStatus.None) with no child
                    // We come to the leaf node in its branch that is rejected : its parents are rejected up to the first one having a child marked as FilterStatus.ValidatedByCurrentFilter.
                    if (proxy.Children.Count == 0 && (proxy.Status == FilterCheckStatus.Rejected || proxy.Status == FilterCheckStatus.None))
                    {
                        MarkParents(proxy, filtered => !HasCurrentValidatedChild(filtered), FilterCheckStatus.Rejected);
                    }
                    else
                    {
                        MarkPrune(proxy.Children);
                    }
                }
            }

            return proxies;
        }

        private static List<FilteredCheck<EntityBaseSerializerProxy>> DeleteMarkedToPrune(List<FilteredCheck<EntityBaseSerializerProxy>> proxies)
        {
            return proxies.SelectNonNull(DeleteMarkedToPrune).ToList();
        }

        private static FilteredCheck<EntityBaseSerializerProxy>? DeleteMarkedToPrune(FilteredCheck<EntityBaseSerializerProxy> proxy)
        {
            // Builds a new FilteredCheck around the same Object and Status and attaches rebuilt
            // children, leaving out each Rejected child with its whole subtree; a Rejected node
            // itself yields null.
            FilteredCheck<EntityBaseSerializerProxy>? finalProxy = null;
            if (proxy.Status != FilterCheckStatus.Rejected)
            {
                finalProxy = new FilteredCheck<EntityBaseSerializerProxy>(proxy.Object)
                {
                    Status = proxy.Status
                };
                foreach (var child in proxy.Children)
                {
                    if (DeleteMarkedToPrune(child) != null)
                    {
                        finalProxy.AddChild(DeleteMarkedToPrune(child)!);
                    }
                }
            }
            return finalProxy;
        }

        /// <summary>
        /// ParentOfValidated, Rejected and None are not counted as valid marks.
        /// </summary>
        private static bool IsOneOfValidStatuses(FilterCheckStatus status)
        {
            return status == FilterCheckStatus.ValidatedByCurrentFilter || status == FilterCheckStatus.ValidatedByLastFilter || status == FilterCheckStatus.ValidatedByPreviousFilter;
        }

        /// <summary>
        /// Proxy around a filler entity, used as the fake root when merging proxies.
        /// </summary>
        internal sealed record FillerEntityBaseSerializerProxy : EntityBaseSerializerProxy
        {
            public FillerEntityBaseSerializerProxy(EntityBase entity) : base(entity)
            {
            }
        }

        internal sealed class FillerFilteredCheck : FilteredCheck<EntityBaseSerializerProxy>
        {
            public FillerFilteredCheck(EntityBaseSerializerProxy entity) : base(entity)
            {
            }
        }

        /// <summary>
        /// Empty entity type behind the fake roots.
        /// </summary>
        internal sealed class FillerEntityBase : EntityBase
        {
        }
    }
}
