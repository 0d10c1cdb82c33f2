shader_type canvas_item;

uniform sampler2D ink_wash : source_color;
uniform vec2 cover_size = vec2(1.0);

void fragment() {
	COLOR = texture(ink_wash, UV);
}
