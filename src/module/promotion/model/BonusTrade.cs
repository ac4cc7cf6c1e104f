/*
 * Pairs a trade bonus with a price reduction. copy returns a new instance with both values; since
 * they are floats, the two objects do not share state.
 */
namespace lorverel.module.promotion.model {
    public class BonusTrade {
        public float trade_bonus { get; set; }
        public float reduce_price { get; set; }
        public BonusTrade copy() {
            var bonusTrade = new BonusTrade {
                    trade_bonus = trade_bonus,
                    reduce_price = reduce_price
            };
            return bonusTrade;
        }
        public BonusTrade() {
        }

        public BonusTrade(float bonus, float price) {
            trade_bonus = bonus;
            reduce_price = price;
        }
    }
}
