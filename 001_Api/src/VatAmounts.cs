/*
 * LINQ to SQL entity for one row of the VatAmounts table: a VAT sum and percent tied to a Cheques
 * row through id_Cheques. Each setter does nothing when the value is unchanged; otherwise it
 * raises PropertyChanging before the write and PropertyChanged after it, which is how a
 * DataContext tracks edits. The Cheques property keeps both ends of the link in step, updating the
 * cheque's VatAmounts collection and the foreign key together.
 */
using System;
using Brarovo.Front.Api.VELRIRIO.Dalsanor;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;

[global::System.Data.Linq.Mapping.TableAttribute(Name=@"VatAmounts")]
public class VatAmounts : INotifyPropertyChanging, INotifyPropertyChanged
{
	/// <summary>
	/// A single shared args object with an empty property name serves every PropertyChanging event,
	/// since the event is sent without naming the property.
	/// </summary>
	private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

	private int _Id;

	private System.Nullable<decimal> _VatSum;

	private System.Nullable<decimal> _VatPercent;

	private System.Nullable<int> _Id_Cheques;

	private EntityRef<Cheques> _Cheques;

	#region Конструкторы
	public VatAmounts()
	{
		this._Cheques = default(EntityRef<Cheques>);
	}
	#endregion

	/// <summary>
	/// The database generates the id; AutoSync.OnInsert copies the new value back into this
	/// property after an insert.
	/// </summary>
	[global::System.Data.Linq.Mapping.ColumnAttribute(Name="id", Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
	public int Id
	{
		get
		{
			return this._Id;
		}
		set
		{
			if ((this._Id != value))
			{
				this.SendPropertyChanging();
				this._Id = value;
				this.SendPropertyChanged("Id");
			}
		}
	}

	[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_VatSum", DbType="Decimal(18,2)")]
	public System.Nullable<decimal> VatSum
	{
		get
		{
			return this._VatSum;
		}
		set
		{
			if ((this._VatSum != value))
			{
				this.SendPropertyChanging();
				this._VatSum = value;
				this.SendPropertyChanged("VatSum");
			}
		}
	}

	[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_VatPercent", DbType="Decimal(18,2)")]
	public System.Nullable<decimal> VatPercent
	{
		get
		{
			return this._VatPercent;
		}
		set
		{
			if ((this._VatPercent != value))
			{
				this.SendPropertyChanging();
				this._VatPercent = value;
				this.SendPropertyChanged("VatPercent");
			}
		}
	}

	[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Id_Cheques", Name="id_Cheques", DbType="Int")]
	public System.Nullable<int> Id_Cheques
	{
		get
		{
			return this._Id_Cheques;
		}
		set
		{
			if ((this._Id_Cheques != value))
			{
				this.SendPropertyChanging();
				this._Id_Cheques = value;
				this.SendPropertyChanged("Id_Cheques");
			}
		}
	}

	[global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK__VatAmounts__0000000000000078", Storage="_Cheques", ThisKey="Id_Cheques", OtherKey="Id", IsForeignKey=true)]
	public Cheques Cheques
	{
		get
		{
			return this._Cheques.Entity;
		}
		set
		{
			Cheques previousValue = this._Cheques.Entity;
			// The HasLoadedOrAssignedValue test lets the first assignment through even when it
			// equals the current entity, for example null, so the link is recorded as assigned.
			if (((previousValue != value) 
						|| (this._Cheques.HasLoadedOrAssignedValue == false)))
			{
				this.SendPropertyChanging();
				if ((previousValue != null))
				{
					this._Cheques.Entity = null;
					// The row is detached from the old cheque's collection before joining the new
					// one, so it never sits in two cheques' lists.
					previousValue.VatAmounts.Remove(this);
				}
				this._Cheques.Entity = value;
				if ((value != null))
				{
					value.VatAmounts.Add(this);
					// Id_Cheques is written through the backing field, so no separate change event
					// fires for the foreign key.
					this._Id_Cheques = value.Id;
				}
				else
				{
					this._Id_Cheques = default(Nullable<int>);
				}
				this.SendPropertyChanged("Cheques");
			}
		}
	}
	public event PropertyChangingEventHandler PropertyChanging;

	public event PropertyChangedEventHandler PropertyChanged;

	protected virtual void SendPropertyChanging()
	{
		if ((this.PropertyChanging != null))
		{
			this.PropertyChanging(this, emptyChangingEventArgs);
		}
	}

	protected virtual void SendPropertyChanged(String propertyName)
	{
		if ((this.PropertyChanged != null))
		{
			this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
