namespace FendaVia.Influx.ScriptingEngine
{
    using System;
    using System.Collections.Generic;

    using FendaVia.Em2s;
    using FendaVia.Influx.ScriptingEngine.Entities.Filter;

    /// <summary>
    /// Serializer proxy class for objects derived from EntityBase
    /// </summary>
    public record EntityBaseSerializerProxy : INode<EntityBaseSerializerProxy>
    {
        /// <summary>
        /// The entity
        /// </summary>
        private readonly EntityBase entity;

        /// <summary>
        /// The depth
        /// </summary>
        private readonly int depth;

        /// <summary>
        /// The children
        /// </summary>
        private List<EntityBaseSerializerProxy> children = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityBaseSerializerProxy"/> class.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="depth">The depth.</param>
        public EntityBaseSerializerProxy(EntityBase entity, int depth)
        {
            // Id reads through Entity, so the entity is checked before it is stored.
            entity.IsNotNull<EntityBase>();

            // Record equality compares the entity, depth and children list fields. Two proxies
            // over the same entity with separate children lists are therefore unequal.
            this.Entity = entity;
            this.Depth = depth;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityBaseSerializerProxy"/> class.
        /// </summary>
        /// <param name="entity">The entity.</param>
        public EntityBaseSerializerProxy(EntityBase entity)
        {
            entity.IsNotNull<EntityBase>();

            this.Entity = entity;
            // Without a depth the proxy counts as a root at depth 0.
            this.Depth = 0;
        }

        /// <summary>
        /// Gets the entity.
        /// </summary>
        /// <value>The entity.</value>
        public EntityBase Entity { get => this.entity; init => this.entity = value; }

        /// <summary>
        /// Gets the depth.
        /// </summary>
        /// <value>The depth.</value>
        public int Depth { get => this.depth; init => this.depth = value; }

        /// <summary>
        /// Gets or sets the children.
        /// </summary>
        /// <value>The children.</value>
        public List<EntityBaseSerializerProxy> Children { get => this.children; set => this.children = value; }

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public Guid Id => this.Entity.Id;
    }
}
