function Bag() constructor {
	items = [];
	put = function(_it) { array_push(items, _it); return ghost; };
	static take = function() { return array_pop(items); };
}
var bag = new Bag();
bag.put(1);
bag.take();
