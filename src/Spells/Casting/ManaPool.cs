namespace UnholyRites.Spells.Casting
{
    // The player's mana: a capped reserve that recharges over time.
    // Cost is taken per cast.
    public sealed class ManaPool
    {
        // Until this time passes, CatchUp applies no recharge.
        public float QuietUntil { get; private set; } = float.NegativeInfinity;

        /// <summary>
        /// Negative means not observed yet, so times passed to CatchUp must be non-negative.
        /// </summary>
        float _updatedAt = -1f;

        public ManaPool(float capacity, float rechargePerSecond)
        {
            // Non-positive capacity becomes 1 and negative recharge becomes 0, so Normalized never
            // divides by zero.
            Capacity = capacity > 0f ? capacity : 1f;
            RechargePerSecond = rechargePerSecond > 0f ? rechargePerSecond : 0f;
            Current = Capacity;
        }

        public float Capacity { get; private set; }
        public float RechargePerSecond { get; private set; }

        public float Current { get; private set; }

        public float Normalized => Capacity > 0f ? Current / Capacity : 0f;

        public bool CanAfford(float cost) => cost <= Current;

        public void Recharge(float deltaSeconds)
        {
            if (deltaSeconds <= 0f || Current >= Capacity)
                return;
            Current += RechargePerSecond * deltaSeconds;
            if (Current > Capacity)
                Current = Capacity;
        }

        // Brings the pool up to `now`, recharging for the time since the
        // last call that lies past QuietUntil. The first observation anchors
        // the clock rather than charging it.
        public void CatchUp(float now)
        {
            if (_updatedAt >= 0f && now > _updatedAt)
            {
                // Recharge counts from the later of the last call and QuietUntil, e.g. last call
                // at 10 s, quiet until 12 s, now 15 s charges 3 s.
                float start = _updatedAt > QuietUntil ? _updatedAt : QuietUntil;
                if (now > start)
                    Recharge(now - start);
            }
            // A clock that runs backwards charges nothing but still moves the anchor.
            _updatedAt = now;
        }

        public bool TryConsume(float cost)
        {
            // All or nothing: a cost above Current takes nothing.
            if (cost > Current)
                return false;

            Current -= cost;
            if (Current < 0f)
                Current = 0f;
            return true;
        }

        public void Configure(float capacity, float rechargePerSecond)
        {
            Capacity = capacity > 0f ? capacity : 1f;
            RechargePerSecond = rechargePerSecond > 0f ? rechargePerSecond : 0f;
            // Current is only clamped down; raising Capacity does not refill.
            if (Current > Capacity)
                Current = Capacity;
        }

        // Holds recharge off until `until`; never shortens a hold already set.
        public void Hush(float until)
        {
            if (until > QuietUntil)
                QuietUntil = until;
        }

        // Adds mana, capped at Capacity.
        public void Add(float amount)
        {
            if (amount <= 0f)
                return;
            Current += amount;
            if (Current > Capacity)
                Current = Capacity;
        }

        // Refills the pool to capacity.
        public void Refill()
        {
            Current = Capacity;
        }
    }
}
