using System;

using System.Reflection;

namespace TalraZo.System.Runtime.Serialization
{
	//This structure contains information about the value assigned to the field of an object during deserialization.
	internal class DeserializationRecord
	{
		internal DeserializationRecord Parent;
		internal long ObjectId;  // Object id of this object

		// Information on the object itself
		internal object Instance; // Reference to the deserialized object
		internal SerializationInfo Info; // Reference to the deserialization information for the object
		internal long ContainerId; // Object id of the object or array that receives this object
		internal MemberInfo Member; // The field or property of the container that receives this object
		internal int[] ArrayIndex; // If we are filling an element in an array, this is the array index.
		internal FixupEntry ForwardFixups; // Fixups that have taken place and are pending application.
		internal FixupEntry BackwardFixups; // Fixups that have taken place and are pending application in the other direction.
		internal FixupStatus Status; // Indicator of the overall status of the fixups that have taken place on this object.


		// Constructor
		internal DeserializationRecord(long objID)
		{
			this.ObjectId = objID; 
		}

		internal void Populate(SerializationInfo info, long containerId, MemberInfo member, int[] arrayIndex, object obj, FixupStatus status)
		{
			if(containerId != 0 && 
				((member != null && member is FieldInfo && (((FieldInfo)member).FieldType.IsValueType )) ||
				arrayIndex != null))
			{
				if(containerId == ObjectId)
					throw new SerializationException(AssemblyResources.mi);
			}
			Info = info;
			this.ContainerId = containerId;
			this.Member = member;
			this.ArrayIndex = arrayIndex;
			this.Instance = obj;
			this.Status = status;
		}

		internal void FixupMember(ObjectManager manager, MemberInfo member, object obj)
		{
			if(member is FieldInfo)
				((FieldInfo)member).SetValue(this.Instance, obj);
			else if(member is PropertyInfo)
				((PropertyInfo)member).SetValue(this.Instance, obj, null);
			else
				throw new SerializationException(AssemblyResources.lu);
			
			// Pass the object on to its container
			if(Member != null) // Non-Array
			{
				DeserializationRecord holder = manager.GetRecord(ContainerId);
				if(holder.IsRegistered)
				{
					holder.FixupMember(manager, Member, this.Instance);
					return;
				}
			}
			else if(ArrayIndex != null)
			{
				// Array work...
				DeserializationRecord holder = manager.GetRecord(ContainerId);
				if(holder.IsRegistered) 
					holder.SetArrayElement(this.Instance, ArrayIndex);
			}
		}

		/// <summary>Place the value in the given slot of the array held by this record.</summary>
		/// <param name="value">The value to store.</param>
		/// <param name="index">The array index of the slot.</param>
		internal void SetArrayElement(object value, int[] index)
		{
			Array array = (Array)this.Instance;
			array.SetValue(value, index);
		}


		/// <summary> Add a named value to the Info structure.</summary>
		/// <param name="name">Name of the value.</param>
		/// <param name="value">The value to add.</param>
		internal void AddValue(string name, Object value)
		{
			if(Info == null)
				throw new SerializationException(AssemblyResources.lu);
			Info.AddValue(name, value, value.GetType());
		}


		//
		// Some accessors
		//
		
		/// <summary> Return whether the fixup of this record can be completed. </summary>
		internal bool CanFixup
		{
			get {
				if(!IsRegistered)	// If the object hasn't been registered, then we can't continue
					return false;

				if(NeedsReferenceResolution)	// If the reference hasn't been solved yet, we can't continue
					return false;

				if(Member != null)	//single field may require deferred setting
				{
					if(HasForwardFixups || Info != null)	// pending fixups or an unapplied SerializationInfo
						return false;		// mean we're not done
  				}

				return true;
			}
		}

		internal bool NeedsReferenceResolution
		{
			get { return Status!=FixupStatus.ReferenceSolved;}
		}

		internal bool IsRegistered
		{
			get {return Status != FixupStatus.Unregistered;}
		}

		/// <summary> Walk though a list of fixups and attempt to execute.</summary>

		internal bool ProcessFixups(bool isForward, ObjectManager manager, bool strictBinding)
		{
			FixupEntry prior = null;
			FixupEntry fixupEntry = isForward ? ForwardFixups : BackwardFixups;
			bool returnValue = true;

			while(fixupEntry != null)
			{
				if(fixupEntry.TryFixup(manager, strictBinding))
				{
					UnlinkFixup(fixupEntry, prior, isForward);
					if(isForward)
						fixupEntry.Reference.RemoveFixup(fixupEntry, false);
					else
						fixupEntry.Target.RemoveFixup(fixupEntry, true);
		
				}
				else   // We were unable to do this fixup 
				{
					prior = fixupEntry;
					returnValue = false;
				}
				fixupEntry = isForward ? fixupEntry.NextForward : fixupEntry.NextBackward;
			}
					
			return returnValue;
		}

		internal void RemoveFixup(FixupEntry fixupEntry, bool isForward)
		{
			FixupEntry prior = null;
			FixupEntry current = isForward ? ForwardFixups : BackwardFixups;

			while(current != null)
			{
				if(ReferenceEquals(current, fixupEntry))
				{
					UnlinkFixup(current, prior, isForward);
					return;
				}
				prior = current;
				current = isForward ? current.NextForward : current.NextBackward;
			}
		}
			
		private void UnlinkFixup(FixupEntry fixupEntry, FixupEntry prior, bool isForward)
		{
			if(prior == null)
			{
				if(isForward)
					ForwardFixups = fixupEntry.NextForward;
				else
					BackwardFixups = fixupEntry.NextBackward;
			}
			else 
			{
				if(isForward)
					prior.NextForward = fixupEntry.NextForward;
				else
					prior.NextBackward = fixupEntry.NextBackward;
			}
		}

		internal void AddFixup(FixupEntry fixup, bool isForward)
		{
			if(isForward)
			{
				fixup.NextForward = ForwardFixups;
				ForwardFixups = fixup;
			}
			else
			{
				fixup.NextBackward = BackwardFixups;	
				BackwardFixups = fixup;
			}
		}


		internal bool CompleteFixup(ObjectManager manager, ISurrogateSelector selector, StreamingContext context)
		{
			if(Info!=null) // ... and if a SerializationInfo has been set
			{
				ISurrogateSelector surrogateSelector = null;
				ISerializationSurrogate surrogate = null;
				if(selector!=null)
				{	// If a surrogate selector has been assigned, look for an appropriate surrogate
					surrogate = selector.GetSurrogate(Instance.GetType(),context,out surrogateSelector);
				}

				if(surrogate!=null)
				{	// If there's a valid surrogate, call the SetObjectData
					surrogate.SetObjectData(Instance,Info,context,surrogateSelector);

					IDeserializationCallback callback = surrogate as IDeserializationCallback;
					if(callback!=null && manager!=null)
						// Register the callback with the object manager
						manager.DeserializationCallbacks.Add(new DeserializationCallbackContext(Instance, Info, context, callback));
				}
				else if(Instance is ISerializable)
				{
					object[] args = {Info, context};
					ConstructorInfo constInfo = Instance.GetType().GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, new Type[]{typeof(SerializationInfo), typeof(StreamingContext)}, null);

					if (constInfo == null)
						SerializationException.ThrowFormatted(AssemblyResources.lv, Instance.GetType().FullName);
					constInfo.Invoke(Instance,args);
				}
				else
				{
					SerializationException.ThrowFormatted(AssemblyResources.lw, Instance.GetType().FullName);							
				}

				// Free the info structure
				Info = null;
			}
					
			// If the current object implements IObjectReference, get the real object
			if(Instance is IObjectReference && Status!=FixupStatus.ReferenceSolved)
			{
				try
				{
					// Allow for chains of IObjectReference. Resolve until we either get 
					// a real object or exceed 100 steps
					for(int ii=0; ii<100 && (Instance is IObjectReference); ii++)
						Instance = ((IObjectReference)Instance).GetRealObject(context);

					if(Instance is IObjectReference)
						SerializationException.ThrowFormatted(AssemblyResources.mo, null);

					// Now that we've taken care of everything, set the state
					Status = FixupStatus.ReferenceSolved;
				}
				catch(NullReferenceException)
				{	// don't consider us fixed
					return false;
				}
			}

			// Apply the content of this object to wherever it belongs.
			if(Member != null)
			{
				DeserializationRecord parentHolder;

				// Find the container and set the proper member to our value
				parentHolder = manager.GetRecord(ContainerId);
				parentHolder.FixupMember(manager, Member, Instance);
			}
			else if(ArrayIndex!=null)
			{
					//we are an array element. Find the array and assign the proper cell to our value
					DeserializationRecord parentHolder;
					parentHolder = manager.GetRecord(ContainerId);
					parentHolder.SetArrayElement(Instance, ArrayIndex);
			}

			return true;
		}


		internal bool HasForwardFixups
		{
			get {return ForwardFixups != null;}
		}
	}
}
