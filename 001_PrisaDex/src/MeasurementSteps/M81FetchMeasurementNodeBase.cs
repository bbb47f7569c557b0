using MCSPlatformCommon.Drivers;
using PrisaDex.MeasurementSteps.Models;
using PrisaDex.Sources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using PrisaDex.MLInfrastructure;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.MeasurementSteps
{
    [DataContract(Namespace = "")]
    public abstract class M81FetchMeasurementNodeBase : M81MeasurementNodeBase
    {
        #region Fields

        /// <summary>
        /// A new node creates its table by default. With no fetch items it then reports IsDefault
        /// as true.
        /// </summary>
        private const bool DefaultShouldCreateTable = true;

        private bool shouldCreateTable;

        private IMeasurementResultsMetadataService measurementResultsMetadataService;

        private ObservableCollectionWithItemChanged<M81SynchronousMeasurementParameter> fetchItems;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        protected M81FetchMeasurementNodeBase()
        {
            fetchItems = new ObservableCollectionWithItemChanged<M81SynchronousMeasurementParameter>();
            // Subscribe before anything is added so every item, including ones added by
            // CopyHelper, gets its change handlers.
            FetchItems.CollectionChanged += FetchItems_CollectionChanged;
            ShouldCreateTable = DefaultShouldCreateTable;
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether or not this is a default ready state node that can be ignored when determining app running state.
        /// </summary>
        public virtual bool IsDefault => ShouldCreateTable && (FetchItems.Count == 0);

        /// <summary>
        /// Gets a collection that the user can add/remove fetch items to as required.
        /// </summary>
        [DataMember]
        public ObservableCollectionWithItemChanged<M81SynchronousMeasurementParameter> FetchItems
        {
            get => fetchItems;
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not the result table should be created if it doesn't already exist.
        /// </summary>
        [DataMember]
        public bool ShouldCreateTable
        {
            get => shouldCreateTable;
            set => SetProperty(ref shouldCreateTable, value);
        }

        /// <summary>
        /// Sets the service used to rebuild the measurement results metadata.
        /// </summary>
        public override IMeasurementResultsMetadataService MeasurementResultsMetadataService
        {
            set
            {
                // Kept locally because the item handlers need the service and the property exposes
                // only a setter.
                measurementResultsMetadataService = value;
                base.MeasurementResultsMetadataService = value;
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <inheritdoc/>
        public override bool Equals(PrisaDex.MCSPlatform.Models.Node model)
        {
            if (!base.Equals(model))
            {
                return false;
            }

            // The cast assumes that once base.Equals passed, model is also a
            // M81FetchMeasurementNodeBase; any other type throws InvalidCastException here.
            var m81FetchMediaSequenceBase = (M81FetchMeasurementNodeBase)model;
            if (ShouldCreateTable != m81FetchMediaSequenceBase.ShouldCreateTable ||
                    FetchItems.Count != m81FetchMediaSequenceBase.FetchItems.Count)
            {
                return false;
            }

            // The comparison is order-sensitive and checks only Mnemonic and Channel, so two nodes
            // whose items differ only in Caption count as equal.
            for (var index = 0; index < FetchItems.Count; index++)
            {
                var fetchItem1 = FetchItems[index];
                var fetchItem2 = m81FetchMediaSequenceBase.FetchItems[index];

                if (fetchItem1.Mnemonic != fetchItem2.Mnemonic ||
                    fetchItem1.Channel != fetchItem2.Channel)
                {
                    return false;
                }
            }

            return true;
        }

        /// <inheritdoc/>
        public override void ValidateModel()
        {
            void GetUniqueDataItemErrors()
            {
                var uniqueErrors = new DisplayErrorCollection();

                foreach (var item in FetchItems)
                {
                    foreach (var error in item.GetAllErrors())
                    {
                        // Errors are deduplicated by Equals with a linear scan, so the same error
                        // raised by several fetch items is reported once. The cost grows with the
                        // square of the error count.
                        if (uniqueErrors.FirstOrDefault(existing => existing.Equals(error)) is null)
                        {
                            uniqueErrors.Add(error);
                        }
                    }
                }

                Errors.AddRange(uniqueErrors);
            }

            // Base validation runs first, so fetch-item errors are appended after the base node's
            // own errors.
            base.ValidateModel();
            GetUniqueDataItemErrors();
        }

        /// <summary>
        /// Helper method for fetch nodes that helps with copying all fetch specific properties.
        /// </summary>
        /// <param name="copy">The destination node to copy properties to.</param>
        protected void CopyHelper(M81FetchMeasurementNodeBase copy)
        {
            base.CopyHelper(copy);
            copy.ShouldCreateTable = ShouldCreateTable;

            foreach (var item in FetchItems)
            {
                // Only Mnemonic and Channel are carried over. The copy gets new parameter
                // instances, so its CollectionChanged handler hooks its own items and the two
                // nodes share no items.
                var newItem = new M81SynchronousMeasurementParameter(item.Mnemonic, item.Channel);
                copy.FetchItems.Add(newItem);
            }
        }

        /// <summary>
        /// Helper to generate a list of ColumnInfo object for a list of StreamDataItems.
        /// </summary>
        /// <param name="streamDataItems">The list of StreamDataItems.</param>
        /// <returns>An list of ColumnInfo objects.</returns>
        protected IEnumerable<ColumnInfo> BuildColumnInfoList(IEnumerable<StreamDataItem> streamDataItems)
        {
            var columnDefinitions = new List<ColumnInfo>();
            columnDefinitions.AddRange(streamDataItems
                .Select(sdi => new ColumnInfo(Id, sdi.ColumnName, sdi.DataItemDataType,
                    sdi.Caption?.ToVb() ?? sdi.ColumnName)));

            return columnDefinitions;
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Occurs when new items are added or removed from FetchItems.
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="e">Information about the collection change.</param>
        protected virtual void FetchItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any collection change revalidates and rebuilds metadata. Handlers are attached only
            // on Add and detached only on Remove, so Replace, Move and Reset leave the handler
            // wiring unchanged.
            ValidateModel();

            // While no service has been set, metadata is not rebuilt.
            measurementResultsMetadataService?.RebuildMetadata(ScriptGroupId);

            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (M81SynchronousMeasurementParameter item in e.NewItems)
                {
                    // The handlers are weak, so a subscribed item does not keep this node alive.
                    item.AddWeakPropertyChangedHandler(StreamItems_PropertyChanged);
                    item.AddWeakDataErrorInfoChangedHandler(StreamItems_ErrorsChanged);
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                foreach (M81SynchronousMeasurementParameter item in e.OldItems)
                {
                    item.RemoveWeakPropertyChangedHandler(StreamItems_PropertyChanged);
                    item.RemoveWeakDataErrorInfoChangedHandler(StreamItems_ErrorsChanged);
                }
            }
        }

        /// <summary>
        /// Loading runs no constructor: the list is created here, so the loaded items are added to
        /// it with their change handlers, and setters that validate before it is read find it.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            fetchItems = new ObservableCollectionWithItemChanged<M81SynchronousMeasurementParameter>();
            FetchItems.CollectionChanged += FetchItems_CollectionChanged;
        }

        private void StreamItems_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these properties change the result columns. Other property changes are ignored
            // here.
            if (e.PropertyName == nameof(M81SynchronousMeasurementParameter.Channel) ||
                e.PropertyName == nameof(M81SynchronousMeasurementParameter.Mnemonic) ||
                e.PropertyName == nameof(M81SynchronousMeasurementParameter.Caption))
            {
                measurementResultsMetadataService?.RebuildMetadata(ScriptGroupId);
            }
        }

        private void StreamItems_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            // Any change in an item's errors revalidates the whole node so the deduplicated list
            // stays current.
            ValidateModel();
        }

        #endregion Protected Methods
    }
}
