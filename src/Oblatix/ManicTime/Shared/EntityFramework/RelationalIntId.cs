namespace Oblatix.ManicTime.Shared.EntityFramework;

/// <summary>A link between two entities by their int ids.</summary>
public class RelationalIntId<TLeft, TRight>
{
	public int LeftId { get; set; }
	public int RightId { get; set; }
	public TRight Right { get; set; }
}

/// <summary>Two links are equal when they join the same ids.</summary>
public class RelationalIntIdComparer : IEqualityComparer<RelationalIntId<IUser, IService>>
{
	public bool Equals(RelationalIntId<IUser, IService> x, RelationalIntId<IUser, IService> y) =>
		x?.LeftId == y?.LeftId && x?.RightId == y?.RightId;

	public int GetHashCode(RelationalIntId<IUser, IService> obj) => HashCode.Combine(obj.LeftId, obj.RightId);
}

/// <summary>The left side of a user relation.</summary>
public interface IUser;

/// <summary>The right side of a user relation; the server user is one.</summary>
public interface IService
{
	int Id { get; }
}
