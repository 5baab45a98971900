heal(obj_hero, 5);
var h = obj_hero.hp;
global.points = Team.Blue;
